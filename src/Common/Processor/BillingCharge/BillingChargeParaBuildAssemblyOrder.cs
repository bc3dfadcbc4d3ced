/*
 * Billing parameters for assembly orders use business type "AssemblyOrder" and take their primary
 * key from ASSEMBLY_ID; everything else comes from the base.
 */
namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildAssemblyOrder : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return "AssemblyOrder"; }
        }

        public override string PrimaryField
        {
            get { return "ASSEMBLY_ID"; }
        }
    }
}
