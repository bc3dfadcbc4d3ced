/*
 * Fails when the location and the request's pallet both have an LPN type and the two differ. A
 * request without an LPN id passes, and so does a blank type on either side.
 */
using SCM.WMS7.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：托盘类型
    /// </summary>
    public class LpnTypeCheckConstraint : SuggectLocConstraintBase
    {
        public LpnTypeCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "LpnTypeCheck";
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private Boolean IsCanValidRequest()
        {
            return !String.IsNullOrEmpty(request.LpnId.GetRealString());
        }
        public override bool IsValid()
        {
            if (!this.IsCanValidRequest())
            {
                return true;
            }
            var loc = this.locInvVaildition.Loc;
            if (string.IsNullOrEmpty(loc.LPN_TYPE_SC)) return true;

            // The pallet is fetched only after the location is known to have a type. It is used
            // without a null check, so GetLpn must return a pallet for the request's LpnId.
            var lpn = this.locInvVaildition.GetLpn(request.LpnId);
            if (string.IsNullOrEmpty(lpn.LPN_TYPE_SC)) return true;
            // The string comparison is ordinal and case-sensitive, so types that differ only in
            // letter case do not match.
            if (lpn.LPN_TYPE_SC != loc.LPN_TYPE_SC)
            {
                this.SetInvaildMsg($"托盘类型限制，货位类型：{loc.LPN_TYPE_SC}，当前类型：{lpn.LPN_TYPE_SC}"); ;
                return false;
            }
            return true;
        }
    }
}
