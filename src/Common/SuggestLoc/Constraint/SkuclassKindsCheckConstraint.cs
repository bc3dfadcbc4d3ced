/*
 * Limits the number of distinct item classes at the location by comparing the count of
 * SkuSummary.SkuClassIds with MAX_SKUCLASS_KINDS_QTY. A non-positive limit, a missing summary or a
 * missing class list passes.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：产品小类种类限制
    /// </summary>
    public class SkuclassKindsCheckConstraint : SuggectLocConstraintBase
    {
        public SkuclassKindsCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SkuclassKindsCheck";
        }
        public override bool IsValid()
        {
            var loc = this.locInvVaildition.Loc;
            if (loc.MAX_SKUCLASS_KINDS_QTY.GetValueOrDefault() <= 0) return true;

            if (locInvVaildition.LocInvInfo.SkuSummary == null || locInvVaildition.LocInvInfo.SkuSummary.SkuClassIds == null) return true;

            var currentSkuCount = locInvVaildition.LocInvInfo.SkuSummary.SkuClassIds.Count;

            // The test is strictly greater: with a limit of 1, classes {A} pass and {A,B} fail.
            if (currentSkuCount > loc.MAX_SKUCLASS_KINDS_QTY.Value)
            {
                this.SetInvaildMsg($"货位产品类型种类限制，货位限制产品类型种类数：{loc.MAX_SKUCLASS_KINDS_QTY}，当前种类数{currentSkuCount}");
                return false;
            }
            return true;
        }
    }
}
