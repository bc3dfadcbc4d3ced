/*
 * Fails when the requested item already has more than one key lot recorded at the location. Only
 * requests that carry a KeyLot are checked.
 */
using SCM.WMS7.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：不同货品批次混放
    /// </summary>
    public class DifferentSkuMixKeylotConstraint : SuggectLocConstraintBase
    {
        public DifferentSkuMixKeylotConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "DifferentSkuMixKeylot";
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private Boolean IsCanValidRequest()
        {
            // Only whether KeyLot is present matters here; its value is never compared with the
            // lots at the location.
            return !String.IsNullOrEmpty(request.KeyLot);
        }
        public override bool IsValid()
        {
            if (!this.IsCanValidRequest())
            {
                return true;
            }
            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // A KeyLots count of 1 passes and 2 or more fails. A null KeyLots passes. LocSkuVaild
            // must hold an entry for the request's SkuKey.
            if (locInvInfo.LocSkuVaild[request.SkuKey].KeyLots != null && locInvInfo.LocSkuVaild[request.SkuKey].KeyLots.Count > 1)
            {
                this.SetInvaildMsg($"不同货品批次混放：已有当前货品其它关键批次");
                return false;
            }
            return true;
        }
    }
}
