/*
 * Rejects a location whose recorded case count is above the location's MAX_CASE_QTY. It checks
 * only when the request carries a case id and the location has a positive limit; otherwise it
 * passes.
 */
using SCM.WMS7.DTO.Api;
using System;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 箱个数限制
    /// </summary>
    public class CaseCheckConstraint : SuggectLocConstraintBase
    {
        public CaseCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "CaseCheck";
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private Boolean IsCanValidRequest()
        {
            // An empty result from GetRealString skips the whole check, so a request without a
            // case id always passes.
            return !String.IsNullOrEmpty(request.CaseId.GetRealString());
        }
        public override bool IsValid()
        {
            if (!this.IsCanValidRequest())
            {
                return true;
            }
            var loc = this.locInvVaildition.Loc;
            // A null, zero or negative MAX_CASE_QTY means no limit. Example: with MAX_CASE_QTY 3,
            // four CaseIds fail and three pass, because the test is strictly greater.
            if (loc.MAX_CASE_QTY.GetValueOrDefault() <= 0) return true;

            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // A null CaseIds list counts as no cases and passes.
            if (locInvInfo.CaseIds != null)
            {
                if (locInvInfo.CaseIds.Count > loc.MAX_CASE_QTY.Value)
                {
                    this.SetInvaildMsg($"箱个数限制,货位限制箱数:{loc.MAX_CASE_QTY}，当前箱数：{locInvInfo.CaseIds.Count}");
                    return false;
                }
            }
            return true;
        }
    }
}
