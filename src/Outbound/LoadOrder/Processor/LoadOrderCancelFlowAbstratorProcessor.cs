/*
 * Undoes a load step. Cancel requires LOAD_STATUS to equal the step's code and then runs the
 * shared flow, whose update hooks here move the order back and clear the step's dates. Subclasses
 * choose how far back through IsStepProcessing.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Outbound.LoadOrder.Processor
{
    /// <summary>
    /// 装车取消流程处理抽象类
    /// </summary>
    public abstract class LoadOrderCancelFlowAbstratorProcessor : LoadOrderFlowAbstratorProcessor, ILoadOrderCancelFlowProcessor
    {
        protected LoadOrderCancelFlowAbstratorProcessor(
            IWmsWorkContext unity, ILoadOrderRelatedData relatedData, UnitOfWorkWrap<scmwmsContext> unitOfWork, NextNumGenService nextNumberGenService,
            BaseService fillService
            ) : base(unity, relatedData, unitOfWork, nextNumberGenService, fillService)
        {
        }


        /// <summary>
        /// 流程数据处理[取消]
        /// </summary>
        public void Cancel(string id)
        {
            CheckStatus(Step.ToString());
            Process(id);
        }

        /// <summary>
        /// 更新状态信息
        /// </summary>
        protected override void UpdateOrderProcess()
        {
            // The end date is always cleared, but the begin date is cleared only when the step is
            // not in progress, so an in-progress cancel keeps its start time.
            var status = OrderProcess;

            bool isStepProcessing = IsStepProcessing();

            //取消的状态退回到当前状态
            status.EXECUTE_E_DATE = null;

            if (!isStepProcessing)
            {
                status.EXECUTE_B_DATE = null;
            }
        }

        /// <summary>
        /// 更新订单状态信息
        /// </summary>
        protected override void UpdateOrderStatus()
        {
            // With step code S, an in-progress step goes back to S - 10 and any other step to S -
            // 20; a code of 100 would give 90 or 80.
            if (IsStepProcessing())
            {
                Order.LOAD_STATUS = (Step - 10).ToString();
            }
            else
            {
                Order.LOAD_STATUS = (Step - 20).ToString();
            }
        }

        /// <summary>
        /// 是否步骤执行类
        /// 如果是串行步骤执行，则直接返回false
        /// 如果是并行处理类，返回true
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsStepProcessing()
        {
            return false;
        }
    }
}
