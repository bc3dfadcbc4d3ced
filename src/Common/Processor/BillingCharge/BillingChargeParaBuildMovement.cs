/*
 * Movements bill under BillBusinessType.Movement and take their primary key from MOVE_ID, with all
 * other behaviour from the base.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.BillingCharge
{
    public class BillingChargeParaBuildMovement : BillingChargeParaBuildAbstact
    {
        public override string BusinessType
        {
            get { return BillBusinessType.Movement; }
        }

        public override string PrimaryField
        {
            get { return "MOVE_ID"; }
        }
    }
}
