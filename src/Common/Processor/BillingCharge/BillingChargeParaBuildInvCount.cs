/*
 * Inventory counts bill under BillBusinessType.InvCount and take their primary key from
 * INVCOUNT_ID, with all other behaviour from the base.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildInvCount : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return BillBusinessType.InvCount; }
        }

        public override string PrimaryField
        {
            get { return "INVCOUNT_ID"; }
        }
    }
}
