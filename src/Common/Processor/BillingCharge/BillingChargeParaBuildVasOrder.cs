/*
 * Value-added service orders bill under "VasOrder" and take their primary key from VAS_ORDER_ID.
 */
namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildVasOrder : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return "VasOrder"; }
        }

        public override string PrimaryField
        {
            get { return "VAS_ORDER_ID"; }
        }
    }
}
