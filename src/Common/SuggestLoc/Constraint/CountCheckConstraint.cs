/*
 * Fails when the requested item's inventory quantity at the location is above the item rule's
 * PALLET_QTY. A missing or non-positive PALLET_QTY turns the check off.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：整托数量
    /// </summary>
    public class CountCheckConstraint : SuggectLocConstraintBase
    {
        public CountCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "CountCheck";
        }
        public override bool IsValid()
        {
            if (this.locInvVaildition.SkuRule.PALLET_QTY.GetValueOrDefault() <= 0)
            {
                return true;
            }
            var locInvInfo = locInvVaildition.LocInvInfo;
            var PALLET_QTY = locInvVaildition.SkuRule.PALLET_QTY.Value;
            // LocSkuVaild is indexed by the request's SkuKey with no null or key check, so the
            // location info must already hold an entry for that item. Example: PALLET_QTY 100 with
            // InvQty 101 fails, and 100 passes.
            var currentQty = locInvInfo.LocSkuVaild[request.SkuKey].InvQty;
            if (currentQty > PALLET_QTY)
            {
                this.SetInvaildMsg($"数量限制,货品限制数量：{PALLET_QTY}，当前数量：{currentQty}");
                return false;
            }
            return true;
        }
    }
}
