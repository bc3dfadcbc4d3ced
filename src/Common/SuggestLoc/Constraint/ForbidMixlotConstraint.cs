/*
 * For a request with a KeyLot, fails when the location holds more than one item, or more than one
 * key lot of the requested item. A request without a KeyLot always passes.
 */
using SCM.WMS7.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：禁止批次混放
    /// </summary>
    public class ForbidMixlotConstraint : SuggectLocConstraintBase
    {
        public ForbidMixlotConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "ForbidMixlot";
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private Boolean IsCanValidRequest()
        {
            // Only whether KeyLot is present is tested; its value is never compared with the lots
            // at the location.
            return !String.IsNullOrEmpty(request.KeyLot);
        }
        public override bool IsValid()
        {
            if (!this.IsCanValidRequest())
            {
                return true;
            }
            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // If LocSkuVaild is null both clauses are false; when present it must have an
            // entry for the item.
            if ((locInvInfo.LocSkuVaild != null && locInvInfo.LocSkuVaild.Count > 1) ||
                (locInvInfo.LocSkuVaild != null && locInvInfo.LocSkuVaild[request.SkuKey].KeyLots != null && locInvInfo.LocSkuVaild[request.SkuKey].KeyLots.Count > 1))
            {
                // Example: two items at the location fail on the first clause, even if each has
                // one lot. A single item whose KeyLots count is 2 fails on the second clause.
                this.SetInvaildMsg($"禁止批次混放：已有其它关键批次号");
                return false;
            }
            return true;
        }
    }
}
