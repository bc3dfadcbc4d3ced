/*
 * Looks up carrier users by identity code "20", but its predicate rejects every user, so carrier
 * objects never get recipients.
 */
using SCM.RoleManage.DTO;
using System;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    public class MatchUserCarrier : MatchUserBase
    {
        protected override Func<DTOQueryUserInfo, bool> GetPredicate(string objectId)
        {
            return x => false;
        }

        protected override string GetUserIdentity()
        {
            return "20";
        }
    }
}
