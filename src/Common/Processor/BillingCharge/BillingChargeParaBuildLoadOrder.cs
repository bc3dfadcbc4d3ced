/*
 * Load orders bill under business type "LoadOrder" and take their primary key from LOAD_ID, with
 * no other overrides.
 */
namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildLoadOrder : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return "LoadOrder"; }
        }

        public override string PrimaryField
        {
            get { return "LOAD_ID"; }
        }
    }
}
