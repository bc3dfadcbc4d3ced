/*
 * Fails when the location's inventory has no item group, or when the location's group set already
 * spans more than one group. A missing SkuSummary skips the check.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：同货品组混放
    /// </summary>
    public class SameSkugoupConstraint : SuggectLocConstraintBase
    {
        public SameSkugoupConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SameSkugoup";
        }
        public override bool IsValid()
        {
            var locInvInfo = this.locInvVaildition.LocInvInfo;
            if (locInvInfo.SkuSummary == null)
            {
                return true;
            }
            // InvSkuGroupIds must be non-null and non-empty, while SkuGroupIds may be null but
            // must not hold more than one entry. Example: SkuGroupIds {G1,G2} fails even when an
            // inventory group exists.
            if (locInvInfo.SkuSummary.InvSkuGroupIds == null || locInvInfo.SkuSummary.InvSkuGroupIds.Count == 0 ||
                (locInvInfo.SkuSummary.SkuGroupIds != null && locInvInfo.SkuSummary.SkuGroupIds.Count > 1))
            {
                this.SetInvaildMsg($"同货品组混放：空货品组货位或者已有其它货品组");
                return false;
            }
            return true;
        }
    }
}
