/*
 * Fails when the number of items in the location's per-item map is above the location's
 * MAX_SKU_KINDS_QTY. A non-positive limit or a null map passes.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：货品种类限制
    /// </summary>
    public class SkuKindsCheckConstraint : SuggectLocConstraintBase
    {
        public SkuKindsCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SkuKindsCheck";
        }
        public override bool IsValid()
        {
            var loc = this.locInvVaildition.Loc;
            if (loc.MAX_SKU_KINDS_QTY.GetValueOrDefault() <= 0) return true;

            if (locInvVaildition.LocInvInfo.LocSkuVaild == null) return true;

            // Each key of LocSkuVaild counts as one item kind. Example: a limit of 2 with three
            // entries fails, and two entries pass.
            var currentSkuCount = locInvVaildition.LocInvInfo.LocSkuVaild.Count;

            if (currentSkuCount > loc.MAX_SKU_KINDS_QTY.Value)
            {
                this.SetInvaildMsg($"货位货品种类限制，货位限制货品种类数：{loc.MAX_SKU_KINDS_QTY}，当前种类数{currentSkuCount}");
                return false;
            }
            return true;
        }
    }
}
