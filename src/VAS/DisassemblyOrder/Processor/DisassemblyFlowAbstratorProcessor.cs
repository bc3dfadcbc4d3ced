/*
 * Base class for the steps of a disassembly order. Process is the single public entry point and
 * runs a fixed sequence: register the order id and this step's statuses, check that the order
 * exists and is neither closed nor canceled, run the step's DoProcess, then update order info,
 * progress and status in that order. Subclasses supply Step and the abstract hooks. The order, BOM
 * rows, pick rows and statuses all come from the shared relatedData, and database writes go
 * through unitOfWork and oldUnitOfWork, both resolved from the work context.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using System;
using System.Collections.Generic;
using System.Linq;
using C = Quantum.FrameWorkCore.WebUI.C;
using E = Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 拆卸单处理器
    /// </summary>
    public abstract class DisassemblyFlowAbstratorProcessor : IOrderFlowProcessor
    {
        /// <summary>
        /// 流程步骤管理
        /// </summary>
        protected ProcessStepManager stepManager;

        /// <summary>
        /// 工作上下文
        /// </summary>
        protected IWmsWorkContext unity;

        /// <summary>
        /// 缓存相关数据
        /// </summary>
        protected IDisassemblyOrderRelatedData relatedData;

        /// <summary>
        /// 数据库操作对象
        /// </summary>
        protected Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> oldUnitOfWork;

        /// <summary>
        /// 数据库操作对象
        /// </summary>
        protected UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWork;

        /// <summary>
        /// 号码生成器
        /// </summary>
        protected NextNumGenService nextNumberGenService;

        /// <summary>
        /// Every dependency is resolved from the work context here. stepManager is built for the
        /// disassembly flow, and number generation uses a shared instance.
        /// </summary>
        protected DisassemblyFlowAbstratorProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.stepManager = new ProcessStepManager(ProcessStepManager.DISASSEMBLY, unity);
            this.relatedData = unity.Resolve<IDisassemblyOrderRelatedData>();
            this.oldUnitOfWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            this.nextNumberGenService = NextNumGenService.GetInstance();
            this.invTransRecord = unity.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();
        }

        /// <summary>
        /// 库存事务
        /// </summary>
        protected SCM.WMS7.Service.Common.InvTransRecord invTransRecord;

        /// <summary>
        /// 真正需要处理的bom
        /// </summary>
        private List<disassembly_bom_detail> processBomDetails;

        /// <summary>
        /// 处理bom
        /// </summary>
        protected virtual List<disassembly_bom_detail> ProcessBomDetails
        {
            get
            {
                // Falls back to all BOM rows until a subclass sets a narrower list. Reset clears
                // the list so the next Process starts again from all rows.
                if (processBomDetails == null)
                {
                    processBomDetails = AllBomDetails;
                }
                return processBomDetails;
            }
            set
            {
                processBomDetails = value;
            }
        }

        /// <summary>
        /// 所有bom
        /// </summary>
        protected List<disassembly_bom_detail> AllBomDetails
        {
            get
            {
                // The result is not cached here; each access asks relatedData again.
                return relatedData.GetBomDetails();
            }
        }

        /// <summary>
        /// 当前操作的订单状态
        /// </summary>
        public disassembly_status OrderProcess
        {
            get
            {
                // This is the status row of this processor's Step for the registered order.
                return relatedData.GetStatus(Step);
            }
        }

        /// <summary>
        /// 是否自动执行下一步
        /// </summary>
        public bool IsAutoExceuteNext
        {
            get
            {
                // Always false, so callers that read this flag do not chain on to the next step.
                return false;
            }
        }

        /// <summary>
        /// 当前订单
        /// </summary>
        public disassembly_order Order
        {
            get
            {
                // Null when the id did not match an order; CheckExist turns that case into an
                // error.
                return relatedData.GetOrder();
            }
        }

        /// <summary>
        /// 填充服务
        /// </summary>
        private BaseService fillService;

        /// <summary>
        /// 填充服务
        /// </summary>
        protected BaseService FillService
        {
            get
            {
                if (fillService == null)
                {
                    // Created on first use and then reused; PickProcessor uses it to fill model
                    // data on a pick row before updating it.
                    fillService = new BaseService();
                }
                return fillService;
            }
        }

        /// <summary>
        /// 当前作业确认入库数量
        /// </summary>
        public decimal DisassemblyConfirmQty
        {
            get
            {
                // The DISASSEMBLED_QTY of the order's pick rows is summed once, on first read, and
                // reused afterwards; for example, rows with 2 and 3 disassembled give 5.
                if (disassemblyConfirmQty == null)
                {
                    disassemblyConfirmQty = relatedData.GetPickDetails().Sum(n => n.DISASSEMBLED_QTY);
                }
                return disassemblyConfirmQty.Value;
            }
        }
        /// <summary>
        /// 当前作业确认入库数量
        /// </summary>
        private decimal? disassemblyConfirmQty = null;

        /// <summary>
        /// 操作步骤
        /// </summary>
        public abstract int Step { get; }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="id"></param>
        private void Init(string id)
        {
            // Registration comes first because every later check reads Order and the statuses
            // through relatedData.
            relatedData.Register(id);
            // Gives the step manager this step's status list; a missing SEQ_NO becomes 0.
            stepManager.Register(Step, relatedData.GetStatus().Select(n => new ProcessStatusList()
            {
                Descr = n.STATUS_NAME,
                Status = n.STATUS,
                SeqNo = n.SEQ_NO ?? 0
            }).ToList());
            // Drops any BOM subset left over from an earlier Process call on this instance.
            Reset();
        }

        /// <summary>
        /// 重置
        /// </summary>
        protected virtual void Reset()
        {
            processBomDetails = null;
        }

        /// <summary>
        /// 处理数据
        /// </summary>
        public void Process(string id)
        {
            Init(id);
            CheckExist();
            CheckOrderStatusCompleted();
            DoProcess();
            // Runs only if all checks and DoProcess succeed; an exception stops the flow before
            // any order update.
            UpdateOrder();
        }

        /// <summary>
        /// 检查是否存在
        /// </summary>
        private void CheckExist()
        {
            // If no order was found for the id, the flow stops before any step work.
            if (Order == null)
            {
                throw new E.BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 检查状态是否完结
        /// </summary>
        private void CheckOrderStatusCompleted()
        {
            // Closed and canceled orders cannot run any step; orders in any other status pass this
            // check.
            if (Order.DISASSEMBLY_STATUS.Equals(DisassemblyOrderStatus.Closed) || Order.DISASSEMBLY_STATUS.Equals(DisassemblyOrderStatus.Canceled))
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]已[取消]或[关闭]"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 执行业务代码
        /// </summary>
        protected abstract void DoProcess();

        #region 更新订单

        /// <summary>
        /// 更新订单
        /// </summary>
        private void UpdateOrder()
        {
            // Info is updated first, then progress, then status, and all three run after DoProcess
            // has finished.
            UpdateOrderInfo();
            UpdateOrderProcess();
            UpdateOrderStatus();
        }

        /// <summary>
        /// 更新订单进程
        /// </summary>
        protected abstract void UpdateOrderProcess();

        /// <summary>
        /// 更新订单状态
        /// </summary>
        protected abstract void UpdateOrderStatus();

        /// <summary>
        /// 更新订单信息
        /// </summary>
        protected abstract void UpdateOrderInfo();
        #endregion
    }
}
