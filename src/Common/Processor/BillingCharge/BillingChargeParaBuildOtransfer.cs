/*
 * Transfers keyed by OTRANSFER_ID bill under BillBusinessType.Otransfer. For the Owner type, the
 * rate and price object ids are picked by priority from fields of InvOtransferEditDTO; other types
 * keep the base behaviour.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildOtransfer : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return BillBusinessType.Otransfer; }
        }

        public override string PrimaryField
        {
            get { return "OTRANSFER_ID"; }
        }

        protected override string GetObjectId(string rateObjectId)
        {
            if (CurrentBillingType != BillObjectType.Owner)
            {
                return base.GetObjectId(rateObjectId);
            }

            // For the Owner type, the billing object is read as an InvOtransferEditDTO.
            var dto = (this.BillingObject as InvOtransferEditDTO);

            string objectId = "";
            // Priority: CHARGE_OBJECT_ID if set, then OWNER_ID when BILLING_OWNER is "10",
            // otherwise TO_OWNER_ID.
            if (!string.IsNullOrEmpty(dto.CHARGE_OBJECT_ID))
            {
                objectId = dto.CHARGE_OBJECT_ID;
            }
            else if (!string.IsNullOrEmpty(dto.BILLING_OWNER) && dto.BILLING_OWNER == "10")
            {
                objectId = dto.OWNER_ID;
            }
            else
            {
                objectId = dto.TO_OWNER_ID;
            }
            return objectId;
        }

        protected override string GetPriceObjectId(string objectValue)
        {
            if (CurrentBillingType != BillObjectType.Owner)
            {
                return base.GetPriceObjectId(objectValue);
            }

            var dto = (this.BillingObject as InvOtransferEditDTO);

            string priceObjectId = "";
            // The same order as GetObjectId, with RATE_OBJECT_ID checked first. For example, with
            // RATE_OBJECT_ID empty, CHARGE_OBJECT_ID empty and BILLING_OWNER "20", the price
            // object is TO_OWNER_ID.
            if (!string.IsNullOrEmpty(dto.RATE_OBJECT_ID))
            {
                priceObjectId = dto.RATE_OBJECT_ID;
            }
            else if (!string.IsNullOrEmpty(dto.CHARGE_OBJECT_ID))
            {
                priceObjectId = dto.CHARGE_OBJECT_ID;
            }
            else if (!string.IsNullOrEmpty(dto.BILLING_OWNER) && dto.BILLING_OWNER == "10")
            {
                priceObjectId = dto.OWNER_ID;
            }
            else
            {
                priceObjectId = dto.TO_OWNER_ID;
            }
            return priceObjectId;
        }

    }
}
