/*
 * Validates the closing of an assembly work order in a single step. DoProcess only allows an order
 * whose status is New, Assemlby or Putaway and throws the VAS_000076 message with the order id
 * otherwise. The step never reports itself as completed, and UpdateOrderInfo leaves the order
 * unchanged.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI.HttpAspNetCore;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    /// <summary>
    /// 组装工作单关闭处理程序
    /// </summary>
    public class CloseProcessor : AssemblyExecuteFlowAbstratorProcessor
    {
        public CloseProcessor(IWmsWorkContext unity) : base(unity)
        {

        }

        public override int Step
        {
            get
            {
                return AssemblyOrderStep.Closed;
            }
        }

        protected override void DoProcess()
        {
            CheckStatus();
        }

        private void CheckStatus()
        {
            // The status is read from the related data's order, while the error message takes its
            // id from Order.
            if (!relatedData.GetOrder().ASSEMBLY_STATUS.IsIn(
                AssemblyOrderStatus.New,
                AssemblyOrderStatus.Assemlby,
                AssemblyOrderStatus.Putaway
            ))
            {
                throw new BusinessException(string.Format("VAS_000076".R(), "ASSEMBLY_ID".R(), Order.ASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 关闭为一步走
        /// </summary>
        /// <returns></returns>
        protected override bool IsStepInCompleted()
        {
            // Returning false means the close step is never treated as already completed.
            return false;
        }

        protected override void UpdateOrderInfo()
        {
            // Closing writes no order fields through this processor.
            return;
        }
    }
}
