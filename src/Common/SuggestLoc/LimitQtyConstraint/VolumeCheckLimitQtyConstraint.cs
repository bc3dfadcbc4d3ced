/*
 * Provides the volume inputs for a quantity-limit constraint. The location's capacity volume, the
 * item's unit volume and the requested quantity go to the base class's GetSuplureQty, and the
 * failure message reports the resulting LimitQty.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.LimitQtyConstraint
{
    public class VolumeCheckLimitQtyConstraint : SuggectLocLimitQtyConstraintBase
    {
        public VolumeCheckLimitQtyConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {

        }
        protected override decimal GetLimitQty(SuggestLocRequestDTO request)
        {
            var loc = locInvVaildition.Loc;
            // A null capacity or a null item volume becomes zero before it is passed on.
            return this.GetSuplureQty(loc.CAPACITY_VOLUME ?? decimal.Zero, locInvVaildition.Sku.VOLUME ?? decimal.Zero, request.Qty);
        }
        protected override void SetLimitInValidMsg()
        {
            var loc = locInvVaildition.Loc;
            // The message shows the same zero-defaulted values that were used for the limit.
            this.SetInvaildMsg($"体积限制数量{LimitQty},货位体积：{loc.CAPACITY_VOLUME??decimal.Zero}，单品体积：{locInvVaildition.Sku.VOLUME??decimal.Zero}");

        }
    }
}
