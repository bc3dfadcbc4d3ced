/*
 * Matches users with identity code "10" whose CustomerID equals the object ID, for customer-type
 * early-warning groups.
 */
using SCM.RoleManage.DTO;
using System;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    public class MatchUserCustomer : MatchUserBase
    {
        protected override Func<DTOQueryUserInfo, bool> GetPredicate(string objectId)
        {
            return x => x.CustomerID == objectId;
        }

        protected override string GetUserIdentity()
        {
            return "10";
        }
    }
}
