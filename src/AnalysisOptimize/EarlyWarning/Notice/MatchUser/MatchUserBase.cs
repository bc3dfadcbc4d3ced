/*
 * Finds the users to notify for one object ID. It loads the active users of the logged-in user's
 * tenant that have the identity code a subclass gives, caches that list, and filters it in memory
 * with the subclass's predicate for the ID.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser
{
    public abstract class MatchUserBase : IMatchUser
    {
        /// <summary>
        /// Null until the first Match; Reset clears it so the next Match queries again.
        /// </summary>
        private List<DTOQueryUserInfo> users;

        public void Reset()
        {
            users = null;
        }

        public List<DTOQueryUserInfo> Match(string objectId)
        {
            // Returns a new list on each call, which is empty when no cached user passes the
            // predicate.
            return GetUsers().Where(GetPredicate(objectId)).ToList();
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <returns></returns>
        private List<DTOQueryUserInfo> GetUsers()
        {
            if (this.users == null)
            {
                SearchParameters parameters = new SearchParameters();
                // Only this one page is read, so at most 99999 users are seen.
                parameters.PageInfo.PageSize = 99999;
                parameters.QueryModel.Items.Add(new ConditionItem() { Field = "TTID", Method = QueryMethod.Eq, Value = UserContext.GetLoginUser().TTID });
                parameters.QueryModel.Items.Add(new ConditionItem() { Field = nameof(DTOQueryUserInfo.IsActive), Method = QueryMethod.Eq, Value = "Y" });
                parameters.QueryModel.Items.Add(new ConditionItem() { Field = nameof(DTOQueryUserInfo.UserIdentity), Method = QueryMethod.Eq, Value = GetUserIdentity() });

                users = SCMRoleManageClinet.GetInstance().GetUsers(parameters);
            }

            return users;
        }

        protected abstract string GetUserIdentity();

        protected abstract Func<DTOQueryUserInfo, bool> GetPredicate(string objectId);
    }
}
