/*
 * Requires a location that already holds the requested key lot of the requested item. It fails on
 * a null or empty map, and it passes every request without a KeyLot.
 */
using SCM.WMS7.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：同批次混放
    /// </summary>
    public class SameLotConstraint : SuggectLocConstraintBase
    {
        public SameLotConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "SameLot";
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private Boolean IsCanValidRequest()
        {
            return !String.IsNullOrEmpty(request.KeyLot);
        }
        public override bool IsValid()
        {
            if (!this.IsCanValidRequest())
            {
                return true;
            }
            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // The conditions short-circuit from left to right, so the SkuKey lookup runs only once
            // the map is known to be non-empty. That lookup still expects an entry for the item.
            // Example: InvKeyLots {L1} passes for KeyLot L1 and fails for L2.
            if (locInvInfo.LocSkuVaild == null || locInvInfo.LocSkuVaild.Count == 0 ||
                (locInvInfo.LocSkuVaild[request.SkuKey].InvKeyLots == null ||
                 !locInvInfo.LocSkuVaild[request.SkuKey].InvKeyLots.Contains(request.KeyLot)))
            {
                this.SetInvaildMsg($"同批次混放：空货位或者没有当前关键批次");
                return false;
            }
            return true;
        }
    }
}
