/*
 * Billing parameters for disassembly orders use business type "DisassemblyOrder" and take their
 * primary key from DISASSEMBLY_ID; everything else comes from the base.
 */
namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildDisassemblyOrder : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return "DisassemblyOrder"; }
        }

        public override string PrimaryField
        {
            get { return "DISASSEMBLY_ID"; }
        }
    }
}
