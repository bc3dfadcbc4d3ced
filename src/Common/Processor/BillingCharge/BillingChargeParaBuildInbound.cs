/*
 * Inbound receipts bill under BillBusinessType.Inbound and take their primary key from RECEIPT_ID.
 * For the Owner type, the rate object is read from RATE_OBJECT_ID when it is set.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildInbound : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return BillBusinessType.Inbound; }
        }

        public override string PrimaryField
        {
            get { return "RECEIPT_ID"; }
        }

        protected override string RateFieldName
        {
            get
            {
                // Other billing types fall back to the base, so their rate object stays the
                // document's own id.
                if (CurrentBillingType == BillObjectType.Owner)
                {
                    return "RATE_OBJECT_ID";
                }

                return base.RateFieldName;
            }
        }
    }
}
