/*
 * Contract that returns DTOQueryUserInfo users for an object ID string, alongside a parameterless
 * Reset.
 */
using SCM.RoleManage.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    public interface IMatchUser
    {
        void Reset();

        List<DTOQueryUserInfo> Match(string objectId);
    }
}
