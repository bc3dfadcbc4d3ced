/*
 * Imports user authorizations for one rule line. Each user in request.ImportData is authorized
 * under request.RuleId and request.LineId and given its TASK_ASSIGN_SEQUENCE, with a separate
 * commit per user.
 */
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Authorize;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using System;
using Quantum.FrameWorkCore.Analysis;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Import;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class UserLisenseServiceAppService : AppServiceBase
    {
        public UserLisenseServiceAppService(
           IWmsWorkContext unity,
        UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Only failures are returned, each carrying the user row as DATA and the exception
        /// message; an empty list means every user was saved. A failing user does not stop later
        /// users.
        /// </summary>
        public List<SyncResult> SetAuthorization(ImportAuthorizationDTO request) {
            List<SyncResult> syncResults = new List<SyncResult>();
            var userLiService = Unity.Resolve<IUserLisenseService>();
            foreach (var user in request.ImportData)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Both calls pass one-element lists, so each user is authorized and sequenced
                    // apart from the others between ProhibitCommit and Commit.
                    userLiService.UserLisenseSetAuthorization(new System.Collections.Generic.List<UserLisenseQueryDTO>() { new UserLisenseQueryDTO() { USER_ID = user.USER_ID } },request.RuleId,request.LineId);
                    userLiService.SetTaskAssignSequence(request.RuleId, new List<UserAuthorzationQueryDTO> 
                        {
                            new UserAuthorzationQueryDTO() { 
                                USER_ID = user.USER_ID,
                                TASK_ASSIGN_SEQUENCE = user.TASK_ASSIGN_SEQUENCE
                            }
                        }
                    ,request.LineId);

                    UnitOfWorkWrap.ResetCommit();
                    UnitOfWorkWrap.Commit();
                }
                catch (Exception ex)
                {
                    // Reset runs before the failure entry is added, and the loop then goes on to
                    // the next user.
                    UnitOfWorkWrap.Reset();
                    syncResults.Add(new SyncResult()
                    {
                        DATA = user,
                        ERROR_MSG = ex.Message,
                        IS_OK = "N"
                    });
                }
            }
            return syncResults;
        }



    }
}
