/*
 * Transfers keyed by TRANSFER_ID bill under BillBusinessType.Transfer, with all other behaviour
 * from the base.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildTransfer : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return BillBusinessType.Transfer; }
        }

        public override string PrimaryField
        {
            get { return "TRANSFER_ID"; }
        }
    }
}
