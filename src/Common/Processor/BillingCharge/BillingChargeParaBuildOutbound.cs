/*
 * Shipping orders bill under BillBusinessType.Outbound and take their primary key from
 * SHIPPING_ORDER_ID. For the Owner type, the rate object is read from SKU_OWNER_ID when it is set.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildOutbound : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return BillBusinessType.Outbound; }
        }

        public override string PrimaryField
        {
            get { return "SHIPPING_ORDER_ID"; }
        }
        protected override string RateFieldName
        {
            get
            {
                if (CurrentBillingType == BillObjectType.Owner)
                {
                    return "SKU_OWNER_ID";
                }

                return base.RateFieldName;
            }
        }
    }
}
