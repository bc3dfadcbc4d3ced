/*
 * Counts item kinds in LocSkuVaild the same way as the location-based item check, but against a
 * limit given through SetConstraintQty. A null map passes.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：货品种类限制
    /// </summary>
    public class SkuKindsQtyConstraint : SuggectLocQtyConstraintBase
    {
        public SkuKindsQtyConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
        }
        public override bool IsValid()
        {
            var locInvInfo = locInvVaildition.LocInvInfo;
            if (locInvInfo.LocSkuVaild == null)
            {
                return true;
            }
            // The limit stays 0 until SetConstraintQty runs, and at 0 any entry fails. Example:
            // with a limit of 3, four entries fail and three pass.
            if (locInvInfo.LocSkuVaild.Count > this.skuKindsQty)
            {
                this.SetInvaildMsg($"规则货品种类限制数量，规则限制货品种类数：{this.skuKindsQty}，当前种类数{locInvInfo.LocSkuVaild.Count}");
                return false;
            }
            return true;
        }
        private decimal skuKindsQty;
        public override void SetConstraintQty(decimal qty)
        {
            this.skuKindsQty = qty;
        }
    }
}
