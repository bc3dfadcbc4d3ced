/*
 * Matches users with identity code "40" whose VendorID equals the object ID, for vendor-type
 * early-warning groups.
 */
using SCM.RoleManage.DTO;
using System;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    public class MatchUserVendor : MatchUserBase
    {
        protected override Func<DTOQueryUserInfo, bool> GetPredicate(string objectId)
        {
            return x => x.VendorID == objectId;
        }

        protected override string GetUserIdentity()
        {
            return "40";
        }
    }
}
