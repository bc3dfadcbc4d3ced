/*
 * Assigns warehouse tasks to users according to their licence rules and maintains the order in
 * which a user picks up work from each area. AssignTask(SearchParameters) reads every licence
 * detail page by page and sorts the details by assign sequence. It then hands each detail to a
 * freshly resolved task assign rule service, using the shared fields taskOptions, taskOrderType
 * and taskSearch. BuildRuleQuery narrows any queryable by a rule's comma-separated fields and by
 * its LOCATION filter rows. SetUserAreaGainSequences checks that the user exists and holds every
 * given area before it updates and commits the area rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure.Messages;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.FilterEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.WMS.MESSAGE;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Proxy.ThirdParty;
using Dapper;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.Dashboard;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.ProductCheck;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.WCS;
using SCM.WMS7.Service.Common;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.TaskPerformance
{
    /// <summary>
    /// 用戶權限服務
    /// </summary>
    public partial class UserLisenseService: BaseService,IUserLisenseService
    {
        /// <summary>
        /// 獲取任務分配規則過濾查詢
        /// </summary>
        /// <param name="ruleIds">規則編號</param>
        /// <returns>分配規則條件定義</returns>
        protected virtual List<task_assign_rule_filter> GetTaskAssignRuleFilters(List<string> ruleIds)
        {
            // Reads filter rows for all given rule ids at once, without change tracking; an empty
            // id list matches no rows.
            return _crud.GetQueryableByQuery<task_assign_rule_filter>(n => ruleIds.Contains(n.TASK_ASSIGN_RULE_ID), false).AsNoTracking().ToList();
        }

        /// <summary>
        /// 獲取用戶權限
        /// </summary>
        /// <param name="userId">用戶編號</param>
        /// <returns>用戶權限信息</returns>
        protected virtual WhUserLisence GetUserLisence(string userId)
        {
            return _unity.Resolve<UserLisenceMethod>().GetUserLisense(userId);
        }

        /// <summary>
        /// 根據類型獲取用戶權限
        /// </summary>
        /// <returns>用戶權限列表</returns>
        protected virtual List<WhUserLisence> GetUserLisenceByType()
        {
            // The process type is fixed to PK here, so this only returns licences of that type.
            return _unity.Resolve<UserLisenceMethod>().GetUserLisenseByType(TaskProcessTypeEnum.PK.ToString());
        }

        /// <summary>
        /// 構建規則查詢
        /// </summary>
        /// <typeparam name="T">類型</typeparam>
        /// <param name="search">查詢</param>
        /// <param name="userLisense">用戶權限信息</param>
        /// <param name="rule">規則</param>
        /// <param name="filters">過濾集</param>
        /// <returns>查詢</returns>
        private IQueryable<T> BuildRuleQuery<T>(IQueryable<T> search, WhUserLisence userLisense, LisenceRuleData rule, List<task_assign_rule_filter> filters) where T :class
        {
            // Each non-empty rule field adds one InWithArray condition on its column, with the
            // comma-separated text split into values, e.g. ORDER_TYPE_SC "A,B" gives ["A","B"].
            QueryModel qm = new QueryModel();
            if (!string.IsNullOrEmpty(rule.ORDER_TYPE_SC))
            {
                qm.Items.Add(new ConditionItem
                {
                    Field = "ORDER_TYPE_SC",
                    Method = QueryMethod.InWithArray,
                    Value = rule.ORDER_TYPE_SC.Split(',').ToArray(),
                });
            }

            if (!string.IsNullOrEmpty(rule.CUSTOMER_TYPE_PSC))
            {
                qm.Items.Add(new ConditionItem
                {
                    Field = "CUSTOMER_TYPE_PSC",
                    Method = QueryMethod.InWithArray,
                    Value = rule.CUSTOMER_TYPE_PSC.Split(',').ToArray(),
                });
            }
            // An area condition is added when either the rule names areas or the user has area
            // ids; with neither, the area column is not filtered.
            if (!string.IsNullOrEmpty(rule.EXECUTE_AREA) || userLisense.UserAreaIds.Count>0)
            {
                var areas = userLisense.UserAreaIds;
                if (!string.IsNullOrEmpty(rule.EXECUTE_AREA))
                {
                    // Union widens the user's areas with the rule's areas and drops duplicates,
                    // e.g. user [A1,A2] and rule "A2,A3" give [A1,A2,A3].
                    areas = userLisense.UserAreaIds.Union(rule.EXECUTE_AREA.Split(',')).ToList();
                }
                qm.Items.Add(new ConditionItem
                {
                    Field = "AREA_ID",
                    Method = QueryMethod.InWithArray,
                    Value = areas,
                });
            }
            
            if (!string.IsNullOrEmpty(rule.EXECUTE_ZONE))
            {
                qm.Items.Add(new ConditionItem
                {
                    Field = "ZONE_ID",
                    Method = QueryMethod.InWithArray,
                    Value =rule.EXECUTE_ZONE.Split(',').ToArray(),
                });
            }
            if (!string.IsNullOrEmpty(rule.LOC_USAGE))
            {
                qm.Items.Add(new ConditionItem
                {
                    Field = "LOC_USAGE_SC",
                    Method = QueryMethod.InWithArray,
                    Value = rule.LOC_USAGE.Split(',').ToArray(),
                });
            }
            search = search.Where(qm, "");
            // Only rows for the LOCATION table are turned into SQL; this builds a new list, so the
            // caller's list is left as it was.
            filters = filters.Where(x => x.FILTER_TABLE == "LOCATION").ToList();
            if (filters.Count > 0)
            {
                // Each filter row becomes a RuleSetValue, with LINE_ID as its sort id, and the
                // rule set is rendered to SQL where-clause text.
                var sql = QtRuleSet.BuildSqlWhereByRule(filters.Select(ruleItem =>
                {
                    return new RuleSetValue()
                    {
                        FiledValue = ruleItem.FILTER_FIELD,
                        Group = ruleItem.GROUP,
                        Logic = ruleItem.LOGIC,
                        Op = ruleItem.OPERATOR,
                        Val = ruleItem.FILTER_VALUE,
                        SortId = ruleItem.LINE_ID.GetInt(),
                    };
                }).ToList(), null, null).ToString();
                // The generated text is wrapped in parentheses so its own AND/OR grouping stays
                // intact when it is applied as a dynamic LINQ predicate.
                search = search.Where("(" + sql + ")");
            }
            return search;
        }

        /// <summary>
        /// 用戶獲取權限及訂單
        /// </summary>
        /// <param name="searchParameters">查詢參數</param>
        public void AssignTask(SearchParameters searchParameters)
        {
            List<UserLisenseDetailQueryDTO> userLisenseDetails = new List<UserLisenseDetailQueryDTO>();
            // This replaces any paging from the caller: 50000 rows per page and no sort field.
            searchParameters.PageInfo = new PageInfo() { PageSize = 50000 ,SortField=string.Empty};
            HashSet<string> retryUserIds = new HashSet<string>();
            #region 組裝條件
            while (true)
            {
                List<UserLisenseDetailQueryDTO> currentLisenseDetails = GetUserLisenseDetails(searchParameters);
                userLisenseDetails.AddRange(currentLisenseDetails);
                // Paging stops on an empty or short page; if the last page is exactly full, one
                // more empty page is fetched before the loop ends.
                if (currentLisenseDetails.Count == 0 || currentLisenseDetails.Count < searchParameters.PageInfo.PageSize) break;
                searchParameters.PageInfo.CurrentPage++;
            }
            #endregion

            // Details without a sequence get -1 and so are handled first; OrderBy is stable, so
            // details with equal sequences keep the order in which they were fetched.
            userLisenseDetails = userLisenseDetails.OrderBy(n => n.TASK_ASSIGN_SEQUENCE.HasValue ? n.TASK_ASSIGN_SEQUENCE.Value : -1).ToList();
            foreach (var detail in userLisenseDetails)
            {
                //重試用戶不重複執行
                if (retryUserIds.Contains(detail.USER_ID))
                {
                    continue;
                }

                //分配訂單
                try
                {
                    AssignTask(detail);
                    // A user is only marked after a successful assignment, so if one rule fails, a
                    // later detail for the same user can still try another rule.
                    retryUserIds.Add(detail.USER_ID);

                }
                catch (Exception ex)
                {
                    // A failure is only logged, so the remaining users are still processed.
                    LogEx.LogInfo(string.Format(C.R("TaskPerformance_000849") + ex.Message, C.R("USER_ID"), detail.USER_ID, C.R("TASK_ASSIGN_RULE_ID"), detail.TASK_ASSIGN_RULE_ID));
                }
            }

        }

        /// <summary>
        /// 分配任務
        /// </summary>
        /// <param name="detail">用戶權限明細</param>
        public void AssignTask(UserLisenseDetailQueryDTO detail)
        {
            // A new service is resolved for each detail and stored in the field. Init, SetUserId
            // and SetOptions must run before AssignTask so that it works with this rule and user.
            taskAssignRuleService = _unity.Resolve<ITaskAssignRuleService>();
            taskAssignRuleService.Init(detail.TASK_ASSIGN_RULE_ID);
            taskAssignRuleService.SetUserId(detail.USER_ID);
            taskAssignRuleService.SetOptions(taskOptions);
            taskAssignRuleService.AssignTask(taskOrderType, taskSearch);
        }

        /// <summary>
        /// 設置用戶區域領取順序
        /// </summary>
        /// <param name="userid">用戶編號</param>
        /// <param name="userAreaSequences">用戶領取區域順序</param>
        public void SetUserAreaGainSequences(string userid, List<AreaAuthorzationQueryDTO> userAreaSequences)
        {
            // Throws if role management has no such user; it also sets the userInfo field as it
            // checks.
            CheckUser(userid);
            // Despite its name, this list holds the area ids being saved.
            List<string> saveUserids = userAreaSequences.Select(s => s.AREA_ID).ToList();
            List<user_area> userAreaLisenses = _crud.GetByQuery<user_area>(q => q.USER_ID == userid && saveUserids.Contains(q.AREA_ID), true);
            // Throws a BusinessException naming any area id for which the user has no user_area
            // row, so nothing is updated in that case.
            this.CheckUserAreaAuthorization(userid, userAreaLisenses, saveUserids);
            var loginuser = UserContext.GetLoginUser();
            foreach (var item in userAreaLisenses)
            {
                // If the input repeats an area id, the first entry's sequence is used.
                var sequence = userAreaSequences.First(f => f.AREA_ID == item.AREA_ID);
                if (sequence != null)
                {
                    item.AREA_GAIN_SEQ = sequence.AREA_GAIN_SEQ;
                }
                item.UPDATED_BY = loginuser.UserID;
                item.UPDATED_DATE = DateTime.Now;
                _crud.Update(item);

            }
            // Notification and the single commit come after every row has been updated, so all the
            // rows are saved together.
            _unitofWork.Notify(_unity, new List<object>(userAreaLisenses));
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 檢查用戶
        /// </summary>
        /// <param name="userid">用戶工號</param>
        private void CheckUser(string userid)
        {
            // A one-row page is enough because the query matches a single UserID.
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.PageInfo.PageSize = 1;
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "UserID", Method = QueryMethod.Equal, Value = userid });
            userInfo = SCMRoleManageClinet.GetInstance().GetUsers(searchParameters).FirstOrDefault();
            if (userInfo == null)
            {
                throw new Exception(string.Format(C.R("TaskPerformance_000850"), userid));
            }
        }

        /// <summary>
        /// 檢查用戶區域領取訂單權限
        /// </summary>
        /// <param name="userid">用戶工號</param>
        /// <param name="userAreaLisenses">用戶區域領取訂單權限</param>
        /// <param name="areaIds">區域編號</param>
        private void CheckUserAreaAuthorization(string userid, List<user_area> userAreaLisenses, List<string> areaIds)
        {
            // Missing areas are only looked for when the counts differ; e.g. ids [A1,A2,A3] with
            // rows for A1 and A2 leave A3, which is reported.
            if (userAreaLisenses.Count != areaIds.Count)
            {
                var difAreaIds = areaIds.Except(userAreaLisenses.Select(n =>n.AREA_ID));
                // Counts can differ with nothing missing when the id list repeats an area, e.g.
                // [A1,A1] with one A1 row; that case passes.
                if (difAreaIds.Count() == 0)
                {
                    return;
                }
                throw new BusinessException(string.Format(C.R("TaskPerformance_000845"), C.R("USER_ID"), userid, C.R("AREA_ID"), string.Join(",", difAreaIds), C.R("AREA_GAIN_SEQ")));
            }
        }

        /// <summary>
        /// 驗證用戶
        /// </summary>
        /// <param name="userId">用戶編號</param>
        private void VerifyUser(string userId)
        {
            // Valid users are those returned for the login user's TTID and the current warehouse.
            // The list is read in one page of up to 9999 users, and the id must match with
            // case-sensitive Equals.
            var il = UserContext.GetLoginUser();
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "TTID", Method = QueryMethod.Equal, Value = il.TTID });
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "WH_GID", Method = QueryMethod.Equal, Value = CommonMethod.GetWhGid(_unity) });
            searchParameters.PageInfo.PageSize = 9999;
            bool isValidUser = SCMRoleManageClinet.GetInstance().GetUsersByWareHouse(searchParameters).Any(i => i.USER_ID.Equals(userId));
            if (!isValidUser)
                throw new BusinessException(C.R("INVALID_DATA") + userId);
        }
    }
}
