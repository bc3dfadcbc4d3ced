/*
 * Closes a billing pay statement: Exceute marks the move as forward, requires the statement to
 * exist in New or Payment status, then saves through UpdateOrder; the target step is the shared
 * CommonStatus.Closed value.
 */
using FENLARIA.WMS7.Service.Common.Processor.BillingPayStatement;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
namespace SCM.WMS7.Service.Common.Processor.BillingPayStatement
{
    public class ClosedProcessor : PaymentProcessor
    {
        public ClosedProcessor(IWmsWorkContext unity) : base(unity) { }
        protected override string Description { get => C.R("Processor_BillingPayStatement_000003"); }
        protected override int Step { get => CommonStatus.Closed; }
        public void Exceute()
        {
            IsForward = true;
            CheckExist();
            CheckOrderStatus(new[] { BillingPayStatementStatus.New, BillingPayStatementStatus.Payment });
            Save(UpdateOrder);
        }
    }
}
