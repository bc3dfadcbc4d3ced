/*
 * Limits the number of distinct item groups at the location by comparing the count of
 * SkuSummary.SkuGroupIds with MAX_SKUGROUP_KINDS_QTY. A non-positive limit, a missing summary or a
 * missing group list passes.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：货品组种类限制
    /// </summary>
    public class SkugroupKindsCheckConstraint : SuggectLocConstraintBase
    {
        public SkugroupKindsCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SkugroupKindsCheck";
        }
        public override bool IsValid()
        {
            var loc = this.locInvVaildition.Loc;
            if (loc.MAX_SKUGROUP_KINDS_QTY.GetValueOrDefault() <= 0) return true;

            if (locInvVaildition.LocInvInfo.SkuSummary == null || locInvVaildition.LocInvInfo.SkuSummary.SkuGroupIds == null) return true;

            var currentSkuCount = locInvVaildition.LocInvInfo.SkuSummary.SkuGroupIds.Count;

            // The test is strictly greater: with a limit of 2, groups {G1,G2} pass and {G1,G2,G3}
            // fail.
            if (currentSkuCount > loc.MAX_SKUGROUP_KINDS_QTY.Value)
            {
                this.SetInvaildMsg($"货位货品组种类限制，货位限制货品组种类数：{loc.MAX_SKUGROUP_KINDS_QTY}，当前种类数{currentSkuCount}");
                return false;
            }
            return true;
        }
    }
}
