/*
 * Validates the cancellation of an assembly work order: DoProcess only requires the order to be in
 * the New status and throws a BusinessException naming the order id otherwise. The step never
 * reports itself as completed, and UpdateOrderInfo writes nothing to the order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI.HttpAspNetCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    /// <summary>
    /// 组装工作单取消处理器
    /// </summary>
    public class CancelProcessor : AssemblyExecuteFlowAbstratorProcessor
    {
        public CancelProcessor(IWmsWorkContext unity) : base(unity)
        {

        }

        public override int Step
        {
            get
            {
                return AssemblyOrderStep.Canceled;
            }
        }

        protected override void DoProcess()
        {
            CheckStausIsOpen();
        }

        /// <summary>
        /// 检查是否开放状态
        /// </summary>
        private void CheckStausIsOpen()
        {
            // Any status other than New, including partly processed states, blocks cancellation.
            if (Order.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
            {
                throw new BusinessException(string.Format("组装工作单:[{0}],非开放状态不允许进行取消操作".R(), relatedData.OrderId));
            }
        }

        /// <summary>
        /// 检查步骤是否已经完成
        /// </summary>
        /// <returns></returns>
        protected override bool IsStepInCompleted()
        {
            // Returning false means the step is never treated as completed.
            return false;
        }

        protected override void UpdateOrderInfo()
        {
            return;
        }
    }
}
