/*
 * Fails when the location's per-item validation map holds more than one item. A null map, or a map
 * with a single item, passes, and the request is not looked at.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：禁止货品混放
    /// </summary>
    public class ForbidMixskuConstraint : SuggectLocConstraintBase
    {
        public ForbidMixskuConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "ForbidMixsku";
        }
        public override bool IsValid()
        {

            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // A count of 1 passes even when that one item is not the request's item, because no
            // key is compared.
            if (locInvInfo.LocSkuVaild != null && locInvInfo.LocSkuVaild.Count > 1)
            {
                this.SetInvaildMsg($"禁止货品混放：已有其它货品");
                return false;
            }
            return true;
        }
    }
}
