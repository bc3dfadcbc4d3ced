/*
 * Checks whether a VAS order may be closed. The order's status must be New, Vas or Putaway,
 * otherwise a business error is thrown. Beyond that check, this step changes no order fields,
 * because UpdateOrderInfo is empty and IsStepInCompleted returns false.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public class CloseProcessor : VasOrderExecuteFlowAbstratorProcessor
    {
        public CloseProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => VasOrderStep.Closed;


        protected override void DoProcess()
        {
            CheckStatus();
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        private void CheckStatus()
        {
            var order = relatedData.GetOrder();
            // Any status outside these three, such as Picked, rejects the close with message
            // VAS_000249.
            if (order.VAS_STATUS_SC.IsNotIn(new[] { VasStatus.New, VasStatus.Vas, VasStatus.Putaway }))
            {
                throw new BusinessException(string.Format(C.R("VAS_000249"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
            }

        }


        /// <summary>
        /// Returning false means the close step is never reported as still in progress.
        /// </summary>
        protected override bool IsStepInCompleted()
        {
            return false;
        }

        protected override void UpdateOrderInfo()
        {

        }
    }
}
