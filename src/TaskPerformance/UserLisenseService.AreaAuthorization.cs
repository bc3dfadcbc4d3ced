/*
 * Grants and revokes area access for a user, copies one user's task rules and areas to other
 * users, and picks a location convergence (goods-cell group) for a shipping order. The
 * authorization methods write through _unitofWork and _crud and finish with Commit(true); the
 * grant and revoke methods also call Notify with the affected rows first.
 * GenerateLocConvergeByAutoAssign reads the instance fields autoAssignUsedRule,
 * isIgnoreLocConvergeConstraint and generatedLocConvergeIds. Because it appends each occupied pick
 * to generatedLocConvergeIds, repeated calls on the same instance skip groups already handed out.
 */
using Autofac.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Common;
using Quantum.Extentions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Dependency;
using Quantum.FrameWorkCore.DotNetExtentions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Extentions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SaaS;
using Quantum.FrameWorkCore.WebClient;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.GlobalCore.Const;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.CommandDTO;
using SCM.WMS7.DTO.DTOMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OtherService;
using SCM.WMS7.Service.Validation;
using SCM.WMS7.Service.WMSDockingService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using QtDynamicExpression = Quantum.FrameWorkCore.EFEx.DynamicExpression;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.APIDTO.API;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model;
using Dapper;
using System.Dynamic;

namespace SCM.WMS7.Service.TaskPerformance
{
    /// <summary>
    /// 装车任务接口层
    /// </summary>
    public partial class UserLisenseService : BaseService, IUserLisenseService
    {
        /// <summary>
        /// 区域授权使用方法
        /// </summary>
        /// <param name="saveList"></param>
        /// <param name="userid"></param>
        public void AreaSetAuthorization(List<UserAreaQueryDTO> saveList, string userid)
        {

            // Loads the areas the user already holds so they can be left out of the new grant.
            var cancelNames = _crud.GetByQuery<user_area>(q => q.USER_ID == userid, true);

            var areaids = cancelNames.Select(s => s.AREA_ID).Distinct().ToList();
            // Removes areas the user already holds, so granting again adds no copies: if the user
            // holds A1 and saveList has A1 and A2, only A2 is added. Repeats inside saveList
            // itself are not removed here.
            saveList = saveList.Where(w => !areaids.Contains(w.AREA_ID)).ToList();
            var list = WmsAutoMapper.Mapper.Map<List<UserAreaQueryDTO>, List<user_area>>(saveList);
            foreach (var item in list)
            {
                // AREA_GAIN_SEQ is cleared after the common fields are filled, whatever value the
                // mapping produced.
                this.AutoFillModelData(item);
                item.AREA_GAIN_SEQ = null;
            }
            // The new rows are added to the context and handed to Notify before the single
            // Commit(true) saves them.
            _unitofWork.DataContext.user_area.AddRange(list);
            _unitofWork.Notify(_unity, new List<object>(list));
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 区域取消授权使用方法
        /// </summary>
        /// <param name="areaids"></param>
        /// <param name="userid"></param>
        public void AreaCancelAuthorization(List<string> areaids, string userid)
        {
            // The rows are read before the delete so the removed records can still be passed to
            // Notify afterwards.
            var cancelNames = _crud.Get<user_area>(d => areaids.Contains(d.AREA_ID) && d.USER_ID.Equals(userid));
            _crud.Delete<user_area>(d => areaids.Contains(d.AREA_ID) && d.USER_ID.Equals(userid));
            if (cancelNames != null)
            {
                _unitofWork.Notify(_unity, new List<object> { cancelNames });
            }
            _unitofWork.Commit(true);
        }


        /// <summary>
        /// 复制常用规则
        /// </summary>
        /// <param name="fromuserid"></param>
        /// <param name="touserids"></param>

        public void CopyLisenseDetailsAndAuthArea(string fromuserid, List<string> touserids)
        {
            // The source user's rules and areas and the targets' existing ones are each read once
            // here, then matched per target in memory.
            var list = _crud.GetByQuery<user_lisense_detail>(q => q.USER_ID == fromuserid, true);
            var touserlist = _crud.GetByQuery<user_lisense_detail>(q => touserids.Contains(q.USER_ID), true);


            var list1 = _crud.GetByQuery<user_area>(q => q.USER_ID == fromuserid, true);
            var touserlist1 = _crud.GetByQuery<user_area>(q => touserids.Contains(q.USER_ID), true);

            List<user_lisense_detail> addlist = new List<user_lisense_detail>();
            List<user_area> addlist1 = new List<user_area>();
            var sp = new SearchParameters();
            // Looks up the target users in the role-management service to fill USER_INFO_ID and
            // USER_NAME on copied areas.
            sp.QueryModel.Items.Add(new ConditionItem { Field = "UserID", Method = QueryMethod.Contains, Value = touserids });
            var roleUsers = SCMRoleManageClinet.GetInstance().GetUsers(sp);
            foreach (var userItem in touserids)
            {
                var hasRules = touserlist.Where(w => w.USER_ID == userItem).ToList();
                var hasRuleIds = hasRules.Select(s => s.TASK_ASSIGN_RULE_ID).Distinct().ToList();
                // Keeps only the source rules the target lacks: if the source has R1 and R2 and
                // the target has R2, only R1 is copied.
                var nhasRules = list.Where(a => !hasRuleIds.Contains(a.TASK_ASSIGN_RULE_ID)).ToList();

                if (nhasRules.Any())
                {
                    addlist.AddRange(nhasRules.Select(s => new user_lisense_detail
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        TASK_ASSIGN_RULE_ID = s.TASK_ASSIGN_RULE_ID,
                        USER_ID = userItem,
                        WH_ID = s.WH_ID
                    }).ToList());
                }
                var hasRules1 = touserlist1.Where(w => w.USER_ID == userItem).ToList();
                var hasRuleIds1 = hasRules1.Select(s => s.AREA_ID).Distinct().ToList();
                var nhasRules1 = list1.Where(a => !hasRuleIds1.Contains(a.AREA_ID)).ToList();
                if (nhasRules1.Any())
                {
                    // A target not returned by the role-management lookup still gets its areas,
                    // with empty USER_INFO_ID and USER_NAME.
                    var userData = roleUsers.FirstOrDefault(f => f.UserID == userItem);
                    addlist1.AddRange(nhasRules1.Select(s => new user_area
                    {
                        AREA_ID = s.AREA_ID,
                        USER_ID = userItem,
                        USER_INFO_ID = userData == null ? string.Empty : userData.UserInfoId.ToString(),
                        USER_NAME = userData == null ? string.Empty : userData.UserName
                    }).ToList());
                }
            }

            // Both lists are batch-inserted and then saved by one commit; a target that already
            // has everything adds nothing.
            if (addlist.Any())
            {
                addlist.ForEach(f => { this.AutoFillModelData(f); });
                _crud.BatchInsert<user_lisense_detail>(addlist.ToArray());
            }
            if (addlist1.Any())
            {
                addlist1.ForEach(f => { this.AutoFillModelData(f); });
                _crud.BatchInsert<user_area>(addlist1.ToArray());
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 生成货格集合
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public string GenerateLocConvergeByAutoAssign(shipping_order order)
        {
            // Returns the order's value unchanged when it already has a convergence, when no rule
            // is set, or when the rule turns auto-assignment off.
            if (!string.IsNullOrEmpty(order.LOC_CONVERGE) || autoAssignUsedRule == null
                 || autoAssignUsedRule.IS_AUTO_LOC_CONVERGE == "N")
            {
                return order.LOC_CONVERGE;
            }

            //过滤货格集合状态
            var filterLocConvergeSource = _unitofWork.DataContext.location_converge.AsNoTracking().Where(n => n.IS_ACTIVE == "Y");
            if (autoAssignUsedRule.IS_FILTER_LOC_CONVERGE_STATUS == "Y")
            {
                filterLocConvergeSource = filterLocConvergeSource.Where(n => n.LOC_CONVERGE_STATUS == LocConvergeStatus.Free);
            }

            //过滤已生成的货格集合
            if (generatedLocConvergeIds != null)
            {
                // Leaves out groups this instance has already assigned in earlier calls.
                filterLocConvergeSource = filterLocConvergeSource.Where(n => !generatedLocConvergeIds.Contains(n.LOC_CONVERGE));
            }
            location_converge canUseLocConverge = null;
            // Sorting by CARGO_ORDER and then by LOC_CONVERGE fixes which candidate wins, both
            // here and in the paged search.
            filterLocConvergeSource = filterLocConvergeSource.OrderBy(n => n.CARGO_ORDER).ThenBy(n => n.LOC_CONVERGE);
            if (isIgnoreLocConvergeConstraint)
            {
                // With constraints ignored, the first candidate in sort order is taken without
                // checking any order filters.
                canUseLocConverge = filterLocConvergeSource.FirstOrDefault();
            }
            else
            {
                var pageInfo = new PageInfo { CurrentPage = 1, PageSize = 100 };
                // Without a v_shipping_list row for the order, nothing is chosen and the order's
                // existing value is returned.
                var shippingItem = _unitofWork.DataContext.v_shipping_list.AsNoTracking().Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).FirstOrDefault();
                if (shippingItem != null)
                {
                    while (true)
                    {
                        // Candidates are read 100 at a time: page 1 skips 0, page 2 skips 100.
                        var locConvergeParts = filterLocConvergeSource.Skip((pageInfo.CurrentPage - 1) * pageInfo.PageSize).Take(pageInfo.PageSize).ToList();
                        if (locConvergeParts.Count == 0)
                        {
                            break;
                        }

                        var locConvergeIds = locConvergeParts.Select(n => n.LOC_CONVERGE).ToList();
                        // Loads the filter rows for this page's groups in one query and groups
                        // them by convergence id.
                        var locConvergeDict = _unitofWork.DataContext.location_converge_order_filter.AsNoTracking().Where(n => locConvergeIds.Contains(n.LOC_CONVERGE)).ToList().GroupBy(n => n.LOC_CONVERGE).ToDictionary(n => n.Key, n => n.ToList());
                        foreach (var locConvergeItem in locConvergeParts)
                        {
                            // A group with no filter rows accepts any order, so it is taken at
                            // once.
                            if (!locConvergeDict.ContainsKey(locConvergeItem.LOC_CONVERGE))
                            {
                                canUseLocConverge = locConvergeItem;
                                break;
                            }

                            var filterKeyValuePairs = locConvergeDict[locConvergeItem.LOC_CONVERGE];
                            //生成货格属性的查询条件
                            var queryStr = filterKeyValuePairs.ToRuleSetValue().BuildSqlWhereByRule().ToString();
                            var orderList = new List<v_shipping_list> { shippingItem };
                            try
                            {
                                // The clause is run as a dynamic LINQ Where over a one-item list,
                                // so Any() tells whether this order meets the group's filters.
                                if (orderList.Where(queryStr).Any())
                                {
                                    canUseLocConverge = locConvergeItem;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A clause that fails to evaluate is logged at debug level, and
                                // the search moves on to the next group.
                                LogEx.LogDebug(ex.Message);
                            }
                        }
                        // Stops when a group was found or the page came back short: with 230
                        // candidates the pages hold 100, 100 and 30, and the 30 ends the loop.
                        if (canUseLocConverge != null || locConvergeParts.Count < pageInfo.PageSize)
                        {
                            break;
                        }
                        pageInfo.CurrentPage += 1;
                    }
                }
            }
            // When the rule filters on status, the chosen group is recorded and set to Occupy, so
            // later calls skip it as no longer Free.
            if (autoAssignUsedRule.IS_FILTER_LOC_CONVERGE_STATUS == "Y" &&
                canUseLocConverge != null)
            {
                if (generatedLocConvergeIds == null)
                {
                    generatedLocConvergeIds = new List<string>();
                }
                generatedLocConvergeIds.Add(canUseLocConverge.LOC_CONVERGE);
                canUseLocConverge.LOC_CONVERGE_STATUS = LocConvergeStatus.Occupy;
                _crud.Update(canUseLocConverge);
            }
            if (canUseLocConverge != null)
            {
                return canUseLocConverge.LOC_CONVERGE;
            }
            // No matching group was found, so the order keeps its current value, which is empty
            // here.
            return order.LOC_CONVERGE;
        }
    }
}
