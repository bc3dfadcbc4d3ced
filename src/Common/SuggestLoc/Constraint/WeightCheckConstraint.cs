/*
 * Fails when the location's used weight is above its CAPACITY_WEIGHT. A null or non-positive
 * capacity turns the check off.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：重量限制
    /// </summary>
    public class WeightCheckConstraint : SuggectLocConstraintBase
    {
        public WeightCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "WeightCheck";
        }
        public override bool IsValid()
        {
            var loc = this.locInvVaildition.Loc;
            if (loc.CAPACITY_WEIGHT.GetValueOrDefault() <= 0) return true;

            var usedWeight = this.locInvVaildition.LocInvInfo.UsedWeight;
            // Only UsedWeight is compared; the request's own weight is not added. Example: with a
            // capacity of 500, a UsedWeight of 501 fails and 500 passes.
            if (usedWeight > loc.CAPACITY_WEIGHT.Value)
            {
                this.SetInvaildMsg($"重量限制,货位承重：{loc.CAPACITY_WEIGHT}，当前重量：{usedWeight}"); ;
                return false;
            }
            return true;
        }
    }
}
