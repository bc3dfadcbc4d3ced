/*
 * Accepts a location only when its per-item map is non-empty and the map's entry for the requested
 * item has IsGenerateVirualInv set.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：同货品混放
    /// </summary>
    public class SameSkuConstraint : SuggectLocConstraintBase
    {
        public SameSkuConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SameSku";

        }
        public override bool IsValid()
        {
            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // A null or empty map fails before the lookup; otherwise the request's SkuKey must be
            // a key of the map.
            if (locInvInfo.LocSkuVaild == null || locInvInfo.LocSkuVaild.Count == 0 || !locInvInfo.LocSkuVaild[this.request.SkuKey].IsGenerateVirualInv)
            {
                this.SetInvaildMsg($"同货品混放：空货位或者没有当前货品");
                return false;
            }
            return true;

        }
    }
}
