/*
 * Match returns user info for one object id; Reset takes and returns nothing, so it acts only on
 * implementer state.
 */
using SCM.RoleManage.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    /// <summary>
    /// 根据消息对象匹配消息发送用户
    /// </summary>
    public interface IMatchUser
    {
        void Reset();
        List<DTOQueryUserInfo> Match(string objectId);
    }
}
