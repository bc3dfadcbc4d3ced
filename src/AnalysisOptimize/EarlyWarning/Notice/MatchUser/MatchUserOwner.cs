/*
 * Matches users with identity code "50" whose OwnerID equals the object ID, for owner-type
 * early-warning groups.
 */
using SCM.RoleManage.DTO;
using System;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    public class MatchUserOwner : MatchUserBase
    {
        protected override Func<DTOQueryUserInfo, bool> GetPredicate(string objectId)
        {
            return x => x.OwnerID == objectId;
        }

        protected override string GetUserIdentity()
        {
            return "50";
        }
    }
}
