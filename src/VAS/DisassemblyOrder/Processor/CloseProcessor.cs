/*
 * Closes a disassembly order: the only work is checking that the order's status is New,
 * Disassemlby or Putaway, and no quantities on the order change.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public class CloseProcessor : DisassemblyExecuteFlowAbstratorProcessor
    {
        public CloseProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public override int Step => DisassemblyOrderStep.Closed;

        protected override void DoProcess()
        {
            CheckStatus();
        }

        private void CheckStatus()
        {
            if (relatedData.GetOrder().DISASSEMBLY_STATUS.IsNotIn(DisassemblyOrderStatus.New, DisassemblyOrderStatus.Disassemlby,
                DisassemblyOrderStatus.Putaway))
            {
                throw new BusinessException(string.Format(R("VAS_000152"),R("DISASSEMBLY_ID"),
                    Order.DISASSEMBLY_ID));
            }
        }

        protected override bool IsStepInCompleted()
        {
            // Always reports the step as complete, so the base flow sets the end date on its first
            // run.
            return false;
        }

        protected override void UpdateOrderInfo()
        {
        }
    }
}
