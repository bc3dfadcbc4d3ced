/*
 * Shared template for load order steps. Process registers the load id with the related data, calls
 * the Reset hook and fails if the order is missing or closed. It then runs the step's DoProcess
 * and the three update hooks in a fixed order. The order, the step's status record and the detail
 * statuses are read from the related data on each access, not stored here, so they follow
 * whichever id was registered last.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// 流程处理抽象类
    /// </summary>
    public abstract class LoadOrderFlowAbstratorProcessor : IOrderFlowProcessor
    {
        /// <summary>
        /// 容器
        /// </summary>
        protected IWmsWorkContext workContext;
        protected ILoadOrderRelatedData relatedData;
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;
        protected NextNumGenService nextNumberGenService;
        private BaseService fillService;

        /// <summary>
        /// This step code selects the status record through OrderProcess; subclasses write it to
        /// LOAD_STATUS or count back from it.
        /// </summary>
        public abstract int Step { get; }

        protected abstract void DoProcess();
        protected abstract void UpdateOrderProcess();
        protected abstract void UpdateOrderStatus();
        protected abstract void UpdateOrderInfo();

        protected LoadOrderFlowAbstratorProcessor(
            IWmsWorkContext workContext, ILoadOrderRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWork, NextNumGenService nextNumberGenService,
            BaseService fillService
            )
        {
            this.workContext = workContext;
            this.relatedData = relatedData;
            this.unitOfWork = unitOfWork;
            this.nextNumberGenService = nextNumberGenService;
            this.fillService = fillService;
        }

        /// <summary>
        /// 明细状态
        /// </summary>
        protected List<string> DetailStatus => relatedData.GetDetailStatus();

        /// <summary>
        /// 流程状态
        /// </summary>
        public load_status OrderProcess =>
            relatedData.GetStatus(Step);

        /// <summary>
        /// 是否自动执行下一环节
        /// </summary>
        public bool IsAutoExceuteNext
        {
            // Always false, so no step starts the next one on its own.
            get
            {
                return false;
            }
        }

        /// <summary>
        /// 订单
        /// </summary>
        public load_order Order => relatedData.GetOrder();
        protected BaseService FillService
        {
            get
            {
                // Created lazily when no service was injected, and then kept for later calls.
                if (fillService == null)
                {
                    fillService = new BaseService();
                }
                return fillService;
            }
        }

        private void Init(string id)
        {
            relatedData.Register(id);
            Reset();
        }

        /// <summary>
        /// 重置
        /// </summary>
        protected virtual void Reset()
        {

        }

        /// <summary>
        /// 流程数据处理
        /// </summary>
        public void Process(string id)
        {
            // Registering comes first because every check below reads Order through the registered
            // id.
            Init(id);

            CheckExist();

            // The closed check runs before DoProcess, so a closed order fails before any
            // step-specific checks.
            CheckOrderCompleted();

            DoProcess();

            UpdateOrder();
        }

        /// <summary>
        /// 检查订单是否存在
        /// </summary>
        private void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("LOAD_ID"), relatedData.OrderId));
            }
        }

        private void CheckOrderCompleted()
        {
            if (Order.LOAD_STATUS == CommonStatus.Closed.ToString())
            {
                throw new BusinessException(C.R("Outbound_000092"));
            }
        }

        protected void CheckStatus(params string[] status)
        {
            // Passing no codes skips the check. Otherwise LOAD_STATUS must equal one of the codes
            // exactly, and the error names each allowed code by its display name from the
            // LOAD_STATUS code setting.
            if (status.Length == 0)
                return;
            if (!status.Contains(Order.LOAD_STATUS))
            {
                var sysCodeSetting = new SysCodeSetting(SysCodeSetting.LOAD_STATUS, workContext);
                throw new BusinessException(string.Format(C.R("{0}[{1}]状态不是{2}"), C.R("LOAD_ID"), Order.LOAD_ID,
                    string.Join(",", status.Select(p => sysCodeSetting.GetDetailName(p)))));
            }
        }

        /// <summary>
        /// 更新订单
        /// </summary>
        private void UpdateOrder()
        {
            // Order info is updated first, then the step's status record, then LOAD_STATUS.
            UpdateOrderInfo();

            UpdateOrderProcess();

            UpdateOrderStatus();
        }
    }
}
