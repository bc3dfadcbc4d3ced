/*
 * Fails when the location's used volume is above its CAPACITY_VOLUME. A null or non-positive
 * capacity turns the check off.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：体积限制
    /// </summary>
    public class VolumeCheckConstraint : SuggectLocConstraintBase
    {
        public VolumeCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "VolumeCheck";
        }
        public override bool IsValid()
        {
            var loc = this.locInvVaildition.Loc;
            if (loc.CAPACITY_VOLUME.GetValueOrDefault() <= 0) return true;

            var usedVolume = this.locInvVaildition.LocInvInfo.UsedVolume;
            // Only UsedVolume is compared; the request's own volume is not added. Example: with a
            // capacity of 2.0, a UsedVolume of 2.1 fails and 2.0 passes.
            if (usedVolume > loc.CAPACITY_VOLUME.Value)
            {
                this.SetInvaildMsg($"体积限制,货位体积：{loc.CAPACITY_VOLUME}，当前体积：{usedVolume}");
                return false;
            }
            return true;
        }
    }
}
