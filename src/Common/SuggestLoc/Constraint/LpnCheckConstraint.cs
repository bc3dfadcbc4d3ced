/*
 * Rejects a location whose recorded pallet count is above its MAX_LPN_QTY. It checks only when the
 * request carries an LPN id and the location has a positive limit.
 */
using SCM.WMS7.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 托盘个数限制
    /// </summary>
    public class LpnCheckConstraint : SuggectLocConstraintBase
    {
        public LpnCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "LpnCheck";
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private Boolean IsCanValidRequest()
        {
            // An LPN id that GetRealString turns into an empty result skips the check entirely.
            return !String.IsNullOrEmpty(request.LpnId.GetRealString());
        }
        public override bool IsValid()
        {
            if (!this.IsCanValidRequest())
            {
                return true;
            }
            var loc = this.locInvVaildition.Loc;
            // A null, zero or negative MAX_LPN_QTY means no limit.
            if (loc.MAX_LPN_QTY.GetValueOrDefault() <= 0) return true;

            var locInvInfo = this.locInvVaildition.LocInvInfo;
            if (locInvInfo.LpnIds != null)
            {
                // The test is strictly greater: with a limit of 2, two LpnIds pass and three fail.
                // A null LpnIds list passes.
                if (locInvInfo.LpnIds.Count > loc.MAX_LPN_QTY.Value)
                {
                    this.SetInvaildMsg($"托盘个数限制,货位限制托盘数:{loc.MAX_LPN_QTY}，当前托盘数：{locInvInfo.LpnIds.Count}");
                    return false;
                }
            }
            return true;
        }
    }
}
