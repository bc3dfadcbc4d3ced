/*
 * Declares two private delegate types for SonyService's import, each taking inventory hold rows,
 * the login user, a session ID and warehouse config and returning sync results.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {

        #region 导入
        /// <summary>
        /// Signature for building hold results.
        /// </summary>
        private delegate List<SyncResult> BuildInvHoldDelegate(List<InvHoldEditDTO> invHoldDetailList, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

        /// <summary>
        /// Signature for building release results.
        /// </summary>
        private delegate List<SyncResult> BuildInvUnHoldDelegate(List<InvHoldEditDTO> invHoldDetailList, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh);

        #endregion

    }
}
