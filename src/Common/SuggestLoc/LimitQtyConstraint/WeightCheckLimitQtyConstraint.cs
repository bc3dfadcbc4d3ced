/*
 * Provides the weight inputs for a quantity-limit constraint. The location's weight capacity, the
 * item's gross weight and the requested quantity go to the base class's GetSuplureQty, and the
 * failure message reports the resulting LimitQty.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.LimitQtyConstraint
{
    public class WeightCheckLimitQtyConstraint : SuggectLocLimitQtyConstraintBase
    {
        public WeightCheckLimitQtyConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {

        }
        protected override decimal GetLimitQty(SuggestLocRequestDTO request)
        {
            var loc = locInvVaildition.Loc;
            // A null capacity or a null GROSS_WGT becomes zero before it is passed on.
            return this.GetSuplureQty(loc.CAPACITY_WEIGHT ?? decimal.Zero, locInvVaildition.Sku.GROSS_WGT ?? decimal.Zero, request.Qty);
        }
        protected override void SetLimitInValidMsg()
        {
            var loc = locInvVaildition.Loc;
            // The message shows the same zero-defaulted values that were used for the limit.
            this.SetInvaildMsg($"重量限制数量{LimitQty},货位承重：{loc.CAPACITY_WEIGHT??decimal.Zero}，单品重量：{locInvVaildition.Sku.GROSS_WGT??decimal.Zero}");

        }
    }
}
