/*
 * Uses the same summed key-lot count as the location-based lot check, but compares it with a limit
 * supplied through SetConstraintQty instead of a location field. The limit is 0 until
 * SetConstraintQty is called.
 */
using SCM.WMS7.DTO.Api;
using System.Linq;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：批次种类限制
    /// </summary>
    public class LotKindsQtyConstraint : SuggectLocQtyConstraintBase
    {
        public LotKindsQtyConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private bool IsCanValidRequest()
        {
            return !string.IsNullOrEmpty(request.KeyLot);
        }
        public override bool IsValid()
        {
            // Without a KeyLot, or without a per-item map, there is nothing to count and the check
            // passes.
            if (!this.IsCanValidRequest() || locInvVaildition.LocInvInfo.LocSkuVaild == null)
            {
                return true;
            }
            var currentLotCount = locInvVaildition.LocInvInfo.LocSkuVaild.Sum(n => n.Value.KeyLots == null ? 0 : n.Value.KeyLots.Count);
            // If the limit is still the default 0, any lot at all fails. Example: with a limit of
            // 2, lots of 1 and 2 sum to 3 and fail.
            if (currentLotCount > this.lotKindsQty)
            {
                this.SetInvaildMsg($"规则货品种类限制数量，规则限制货品种类数：{this.lotKindsQty}，当前种类数{currentLotCount}");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Holds the value passed to SetConstraintQty; the integer lot count is compared against
        /// it.
        /// </summary>
        private decimal lotKindsQty;
        public override void SetConstraintQty(decimal qty)
        {
            this.lotKindsQty = qty;
        }
    }
}
