using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>A save step run per batch of rows (obj) for the user and session, in the warehouse wh.</summary>
    public delegate List<SyncResult> SaveDelegate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null);
}
