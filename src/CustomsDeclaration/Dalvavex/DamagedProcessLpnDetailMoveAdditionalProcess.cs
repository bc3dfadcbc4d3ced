/*
 * Moves pick-confirmed LPN details back to the shipping check status and detaches them from their
 * shipping order. When the move type is Pallet, it also points each detail at the target LPN and
 * clears its layer.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public class DamagedProcessLpnDetailMoveAdditionalProcess : LpnDetailMoveAbstract
    {
        public DamagedProcessLpnDetailMoveAdditionalProcess(Quantum.Framework.IWmsWorkContext workContext) : base(workContext)
        {

        }

        protected override void InitValidStatus()
        {
            // Only details in Shipping_PickConfirm status count as valid for this move.
            validStatus = new int[] { LpnDetailStatus.Shipping_PickConfirm.Ordinal() };
        }

        protected override void CheckPreData()
        {
            base.CheckPreData();
            // The layer is cleared after the base checks, so a pallet move writes an empty string
            // into LPN_DUDF1.
            toLayer = string.Empty;
        }


        protected override void Process()
        {
            var isPalletMove = lpnDetailMoveType == LpnDetailMoveType.Pallet.ToString();

            foreach (var detail in lpnDetails)
            {
                // For moves other than pallet moves, TO_LPN_ID and LPN_DUDF1 stay unchanged; only
                // the order link and the status are reset.
                if (isPalletMove)
                {
                    detail.TO_LPN_ID = this.toLpnId;
                    detail.LPN_DUDF1 = this.toLayer;
                }

                detail.SHIPPING_ORDER_ID = null;
                detail.STATUS = LpnDetailStatus.Shipping_Check.Ordinal();
            }
        }
    }
}
