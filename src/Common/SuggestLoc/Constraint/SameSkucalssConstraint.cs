/*
 * Fails when the location's inventory has no item class, or when the location's class set already
 * spans more than one class. A missing SkuSummary skips the check.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：同货品分类混放
    /// </summary>
    public class SameSkucalssConstraint : SuggectLocConstraintBase
    {
        public SameSkucalssConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SameSkucalss";
        }
        public override bool IsValid()
        {
            var locInvInfo = this.locInvVaildition.LocInvInfo;
            if (locInvInfo.SkuSummary == null)
            {
                return true;
            }
            // Two sets are read here: InvSkuClassIds must be non-null and non-empty, while
            // SkuClassIds may be null but must not hold more than one entry. Example: one
            // inventory class and SkuClassIds {A} pass, and SkuClassIds {A,B} fails.
            if (locInvInfo.SkuSummary.InvSkuClassIds == null || locInvInfo.SkuSummary.InvSkuClassIds.Count == 0 ||
                (locInvInfo.SkuSummary.SkuClassIds != null && locInvInfo.SkuSummary.SkuClassIds.Count > 1))
            {
                this.SetInvaildMsg($"同货品分类混放：空分类货位或者已有其它分类货品");
                return false;
            }
            return true;
        }
    }
}
