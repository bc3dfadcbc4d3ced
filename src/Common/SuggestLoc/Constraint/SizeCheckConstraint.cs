/*
 * Fails when any one of the item's length, width or height is larger than the same dimension of
 * the location. Each dimension is compared only with its counterpart, so the item is never tried
 * in a rotated position.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证:长宽高
    /// </summary>
    public class SizeCheckConstraint : SuggectLocConstraintBase
    {
        public SizeCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SizeCheck";
        }
        public override bool IsValid()
        {
            var loc = this.locInvVaildition.Loc;
            // A missing or non-positive dimension on the location or on the item skips the whole
            // check. Example: a location of 100×50×40 and an item of 60×60×30 fail on width.
            if (loc.LENGTH.GetValueOrDefault() <= 0 || loc.WIDTH.GetValueOrDefault() <= 0 || loc.HEIGHT.GetValueOrDefault() <= 0) return true;

            var sku = this.locInvVaildition.Sku;
            if (sku.LENGTH.GetValueOrDefault() <= 0 || sku.WIDTH.GetValueOrDefault() <= 0 || sku.HEIGHT.GetValueOrDefault() <= 0) return true;
            if (sku.LENGTH.Value > loc.LENGTH.Value || sku.WIDTH.Value > loc.WIDTH.Value || sku.HEIGHT.Value > loc.HEIGHT.Value)
            {
                this.SetInvaildMsg($"长宽高限制");
                return false;
            }
            return true;
        }
    }
}
