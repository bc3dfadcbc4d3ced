/*
 * Automatically hands outbound order stockup tasks to users through their licence rules. Each
 * user's first auto-assign rule that matches any stockups claims them, optionally narrowed by SKU
 * filters run against v_sku_list, and any stockup no user matched aborts the run with a
 * BusinessException. The matched rules are ordered by assignment sequence and must agree on assign
 * mode, order dimension, strategy and two location-converge flags. Stockups are then grouped by
 * wave, by order plus area or zone, or one per stockup. Each group goes through the resolved
 * ITaskAssignRuleService, either to the least-loaded user (Balance) or to users still under their
 * task quota.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.IRepository.RepositoryInterface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WMS7;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.BaseClass.Repository;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.TaskPerformance
{
    /// <summary>
    /// 用户许可服务
    /// </summary>
    public partial class UserLisenseService : BaseService, IUserLisenseService
    {
        /// <summary>
        /// 自动派发订单备货任务
        /// </summary>
        /// <param name="stockups"></param>
        public virtual void AutoAssignOrderStockupTask(List<v_shipping_stockup_assign_task> stockups)
        {
            // With no licences nothing can be assigned, so the method returns without touching the
            // stockups or autoAssignUsedRule.
            List<WhUserLisence> userLisences = GetUserLisenceByType();
            if (userLisences.Count == 0)
            {
                return;
            }
            // Filters for every rule of every user are loaded in one call from the distinct rule
            // ids, then split per rule inside the loop.
            List<string> ruleDetails = userLisences.SelectMany(n => n.DETAIL_RULES.Select(m => m.RULE_ID)).Distinct().ToList();
            List<task_assign_rule_filter> filters = GetTaskAssignRuleFilters(ruleDetails);
            bool isAutoAssign = false;
            Dictionary<string, List<v_shipping_stockup_assign_task>> resultUserIdMapStockups = new Dictionary<string, List<v_shipping_stockup_assign_task>>();
            Dictionary<LisenceRuleData, string> resultRuleMapUserId = new Dictionary<LisenceRuleData, string>();
            // residualStockups tracks stockups no user has matched yet; matching always starts
            // from the full stockups list, so two users can match the same stockup.
            List<v_shipping_stockup_assign_task> residualStockups = new List<v_shipping_stockup_assign_task>(stockups);
            foreach (WhUserLisence user in userLisences)
            {
                foreach (var rule in user.DETAIL_RULES)
                {
                    // A fresh in-memory copy per rule keeps one rule's filters from narrowing the
                    // next rule's candidates.
                    var query = new List<v_shipping_stockup_assign_task>(stockups).AsQueryable();
                    // Only rules whose task get mode is Auto and whose auto-assign flag is "Y"
                    // take part; isAutoAssign is set even when the rule is then skipped for
                    // lacking an assign mode.
                    if (rule.TASK_GET_MODE != TaskAssignType.Auto.Ordinal().ToString() || rule.IS_AUTO_ASSIGN_TASK != "Y") continue;
                    isAutoAssign = true;
                    if (string.IsNullOrEmpty(rule.TASK_ASSIGN_MODE))
                    {
                        continue;
                    }
                    List<task_assign_rule_filter> ruleFilters = filters.Where(n => n.TASK_ASSIGN_RULE_ID == rule.RULE_ID).ToList();
                    // BuildRuleQuery applies this rule's conditions for this user to the copy
                    // before the SKU filters are handled.
                    query = BuildRuleQuery(query, user, rule, ruleFilters);
                    // 未派发订单备货任务的权限满足skuList的条件
                    List<task_assign_rule_filter> skuFilters = ruleFilters.Where(x => x.FILTER_TABLE == nameof(v_sku_list)).ToList();
                    if (skuFilters.Count > 0)
                    {
                        // The SKU filters become a where text built from their sequence, field,
                        // group, logic, operator and value, applied below through
                        // System.Linq.Dynamic.Core.
                        string skuSqlWhere = QtRuleSet.BuildSqlWhereByRule(skuFilters.Select(s => new RuleSetValue()
                        {
                            SortId = Convert.ToInt32(s.SEQ_NO),
                            FiledValue = s.FILTER_FIELD,
                            Group = s.GROUP,
                            Logic = s.LOGIC,
                            Op = s.OPERATOR,
                            Val = s.FILTER_VALUE
                        }).ToList()).ToString();
                        // Candidate SKUs are limited to the owner and SKU ids still left in the
                        // narrowed query, read without change tracking.
                        var skus = _unitofWork.DataContext.v_sku_list.AsNoTracking().AsQueryable();
                        var ownerIds = query.Select(x => x.OWNER_ID).ToList();
                        var skuIds = query.Select(x => x.SKU_ID).ToList();
                        skus = skus.Where(s => ownerIds.Contains(s.OWNER_ID) && skuIds.Contains(s.SKU_ID));
                        if (!string.IsNullOrEmpty(skuSqlWhere))
                        {
                            // When the where text is empty, only the owner and SKU id limit
                            // applies.
                            skus = skus.Where($"({skuSqlWhere})");
                        }
                        // Joining on the owner and SKU id pair keeps a stockup only if its SKU
                        // passed the filters, and projects back to the stockup itself.
                        query = query.Join(skus.Select(x => new { x.OWNER_ID, x.SKU_ID }), curr => new { curr.OWNER_ID, curr.SKU_ID}, sku => new { sku.OWNER_ID, sku.SKU_ID }, (curr, sku) => curr);
                    }
                    if (query != null)
                    {
                        var assignList = query.ToList();
                        if (assignList.Count > 0)
                        {
                            // Both maps are filled together: the user's matched stockups and the
                            // rule that matched them, which later supplies the assign settings and
                            // sequence order.
                            resultUserIdMapStockups.Add(user.UserId, assignList);
                            resultRuleMapUserId.Add(rule, user.UserId);
                            // 当前符合用户权限的出库订单备货任务要从待派发的出库订单备货任务中去掉
                            residualStockups = residualStockups.Except(assignList).ToList();
                            // Breaking here means only a user's first rule with matches is used;
                            // that user's later rules are not evaluated.
                            break;
                        }
                    }
                }
            }
            // Without any auto-assign rule the method returns quietly, before the unmatched check,
            // so unmatched stockups raise an error only when auto assignment is configured.
            if (!isAutoAssign)
            {
                return;
            }
            // Every stockup must be matched by some user; the error lists the distinct shipping
            // order ids and each leftover SKU and location.
            if (residualStockups.Count > 0)
            {
                var residualOrderIds = residualStockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                throw new BusinessException(string.Format(C.R("TaskPerformance_000846"), C.R("SHIPPING_ORDER_ID"), string.Join(",", residualOrderIds), string.Join(",",
                    residualStockups.Select(n => $"{C.R("SKU_ID")}[{n.SKU_ID}]{C.R("LOC")}[{n.LOC}]"))));
            }
            // Rules without TASK_ASSIGN_SEQUENCE sort after all numbered ones; e.g. sequences 2,
            // null, 1 give the order 1, 2, null. This order decides which user is tried first and
            // which rule becomes firstRule.
            var results = resultRuleMapUserId.Keys.OrderBy(n => n.TASK_ASSIGN_SEQUENCE.HasValue ? 
                n.TASK_ASSIGN_SEQUENCE : decimal.MaxValue).ToList();
            var taskModes = results.Select(n =>
            {
                if (!string.IsNullOrEmpty(n.TASK_ASSIGN_MODE))
                {
                    return n.TASK_ASSIGN_MODE;
                }
                return null;
            }).Distinct().ToList();
            // Mixed modes throw, since the grouping below uses one setting for all; with no
            // matched rules at all, e.g. an empty stockups list, the count is zero and this also
            // throws.
            if (taskModes.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000847"), C.R("TASK_ASSIGN_MODE"),
                    string.Join(",", taskModes.Select(
                        n => n == null ? "N/A" : n.ToEnum<TaskAssignMode>().GetValueOrDefault().GetDescription()))));
            }
            // Same single-value check for the order assign dimension; rules that all leave it
            // empty still pass, because null counts as one value.
            var dimensions = results.Select(n =>
            {
                if (!string.IsNullOrEmpty(n.ORDER_ASSIGN_DIMENSION))
                {
                    return n.ORDER_ASSIGN_DIMENSION;
                }
                return null;
            }).Distinct().ToList();
            if (dimensions.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000847"), C.R("ORDER_ASSIGN_DIMENSION"),
                    string.Join(",", dimensions.Select(
                        n => n == null ? "N/A" : n.ToEnum<OrderAssignDimension>().GetValueOrDefault().GetDescription()))));
            }
            // Same check for the assign strategy, which later selects Balance or quota-based
            // assignment.
            var modes = results.Select(n =>
            {
                if (!string.IsNullOrEmpty(n.TASK_ASSIGN_STRATEGY))
                {
                    return n.TASK_ASSIGN_STRATEGY;
                }
                return null;
            }).Distinct().ToList();
            if (modes.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000847"), C.R("TASK_ASSIGN_STRATEGY"),
                    string.Join(",", modes.Select(
                        n => n == null ? "N/A" : n.ToEnum<TaskAssignStrategy>().GetValueOrDefault().GetDescription()))));
            }
            // The two converge flags are compared as raw values, so a null and a non-null flag
            // count as different.
            var isAutoLocCvg = results.Select(n => n.IS_AUTO_LOC_CONVERGE).Distinct().ToList();
            if (isAutoLocCvg.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000848"), C.R("IS_AUTO_LOC_CONVERGE")));
            }
            var isFilterLocCont = results.Select(n => n.IS_FILTER_LOC_CONVERGE_STATUS).Distinct().ToList();
            if (isFilterLocCont.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000848"), C.R("IS_FILTER_LOC_CONVERGE_STATUS")));
            }
            // Because all rules agreed above, the first rule in sequence order stands for the
            // whole set in grouping and at the end.
            var firstRule = results.First();
            List<List<v_shipping_stockup_assign_task>> groupStockups = new List<List<v_shipping_stockup_assign_task>>();
            // 派发方式为波次且wave_id有值时，整批派发；派发方式为订单时按订单号+库区或订单号+分区分组派发；其余每个备货任务单独一组
            OrderAssignDimension? orderAssignDimension = firstRule.ORDER_ASSIGN_DIMENSION.ToEnum<OrderAssignDimension>();
            TaskAssignStrategy taskAssignStrategy = firstRule.TASK_ASSIGN_STRATEGY.ToEnum<TaskAssignStrategy>().GetValueOrDefault();
            // Wave mode checks only the first stockup's WAVE_ID; if it is set, all stockups form
            // one group.
            if (firstRule.TASK_ASSIGN_MODE == TaskAssignMode.Wave.Ordinal().ToString() && 
                !string.IsNullOrEmpty(stockups.First().WAVE_ID))
            {
                groupStockups.Add(stockups);
            }
            else if (firstRule.TASK_ASSIGN_MODE == TaskAssignMode.Order.Ordinal().ToString())
            {
                // Keys are shipping order plus area under the Area dimension, plus zone under any
                // other dimension, or plus an empty part when none is set; e.g. S1 (O1, A1), S2
                // (O1, A1), S3 (O1, A2) under Area give groups {S1, S2} and {S3}.
                Dictionary<string, List<v_shipping_stockup_assign_task>> tempStockups 
                    = new Dictionary<string, List<v_shipping_stockup_assign_task>>();
                foreach (var item in stockups)
                {
                    string index = string.Empty;
                    if (orderAssignDimension.HasValue)
                    {
                        index = orderAssignDimension.Value == OrderAssignDimension.Area ? 
                            item.AREA_ID : item.ZONE_ID;
                    }
                    var key = CommonMethod.GenerateUniqueKey(item.SHIPPING_ORDER_ID, index);
                    if (!tempStockups.ContainsKey(key))
                    {
                        tempStockups.Add(key, new List<v_shipping_stockup_assign_task>());
                    }
                    tempStockups[key].Add(item);
                }
                foreach (var stockup in tempStockups)
                {
                    groupStockups.Add(stockup.Value);
                }
            }
            else 
            {
                // 单据维度，每个出库订单备货单当做一组
                foreach (var item in stockups)
                {
                    // Any other case, including Wave mode without a wave id, puts each stockup in
                    // its own group.
                    groupStockups.Add(new List<v_shipping_stockup_assign_task>() { item });
                }
            }

            // One rule service is shared by all groups; each payload resets its stockups, rule and
            // user before assigning.
            taskAssignRuleService = _unity.Resolve<ITaskAssignRuleService>();
            taskAssignRuleService.IsIncludeAllWarehouseTask = true;
            // alreadyAssignUserIds lives across all groups: a user found at or above quota is
            // skipped for the rest of this call.
            List<string> alreadyAssignUserIds = new List<string>();
            foreach (var groupStockup in groupStockups)
            {
                // The Balance minimum resets per group; ties keep the user earliest in sequence
                // because only a strictly smaller count replaces it.
                int minUserAssign = int.MaxValue;
                string minUserAssignId = null;
                List<v_shipping_stockup_assign_task> waitAssign = groupStockup.ToList();
                // One pass over the rules either empties waitAssign or ends in the exception
                // below, so the loop body effectively runs once per group.
                while (waitAssign.Count > 0)
                {
                    foreach (var result in results)
                    {
                        var userId = resultRuleMapUserId[result];
                        // payload is this user's matched stockups still waiting in the group; in
                        // quota mode several users can split one group this way.
                        var payload = resultUserIdMapStockups[userId].Intersect(waitAssign).ToList();
                        bool isAssigned = false;
                        if (payload.Count > 0)
                        {
                            taskAssignRuleService.SetStockupsTask(payload);
                            // p selects the stockup tasks still New or PartStockup that are
                            // designated to this user, used to count their open load.
                            SearchParameters p = CommonMethod.BuildSearchParameters(new ConditionItem() { Field = "STOCKUP_STATUS_SC", Method = QueryMethod.In, 
                                Value = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup } }, new ConditionItem()
                                { Field = "DESIGNATE_BY", Value = userId });
                            taskAssignRuleService.Init(WmsAutoMapper.Mapper.Map<LisenceRuleData, task_assign_rule_detail>(result));
                            taskAssignRuleService.SetUserId(userId);
                            // Balance requires one user to cover the whole remaining group, so a
                            // partial payload throws instead of splitting.
                            if (taskAssignStrategy == TaskAssignStrategy.Balance)
                            {
                                if (waitAssign.Count > payload.Count)
                                {
                                    var waitStockups = waitAssign.Except(payload).ToArray();
                                    var waitOrderIds = waitStockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                                    throw new BusinessException(string.Format(C.R("{0}[{1}]:{2}没有满足条件的用户许可,相对均衡要求每组都要满足"), C.R("SHIPPING_ORDER_ID"), string.Join(",", waitOrderIds), string.Join(",",
                                        waitStockups.Select(n => $"{C.R("SKU_ID")}[{n.SKU_ID}]{C.R("LOC")}[{n.LOC}]"))));
                                }
                                // With a single rule there is nothing to balance and the group is
                                // assigned directly.
                                if (results.Count == 1)
                                {
                                    taskAssignRuleService.AssignTask(TaskAssignOrderType.StockUp.Ordinal().ToString());
                                    isAssigned = true;
                                }
                                else 
                                {
                                    // With several rules each covering user is only measured here
                                    // and assigned after the pass; e.g. A (sequence 1) holds 3
                                    // tasks and B (sequence 2) holds 1, so B is chosen.
                                    var userHaveTasks = taskAssignRuleService.GetAlreadyTaskCount(TaskAssignOrderType.StockUp.Ordinal().ToString(), p);
                                    if (userHaveTasks < minUserAssign)
                                    {
                                        minUserAssign = userHaveTasks;
                                        minUserAssignId = userId;
                                    }
                                    // Reaching the last rule ends the measuring and marks the
                                    // group handled so the pass completes.
                                    if (result == results.Last())
                                    {
                                        isAssigned = true;
                                    }
                                }
                            }
                            else
                            {
                                // 没有相对均衡，已经完成分配的不一定是当前循环账户，继续找下一个账户
                                if (alreadyAssignUserIds.Contains(userId))
                                {
                                    continue;
                                }
                                // Quota mode gives the payload only while open tasks are below
                                // TASK_ASSIGN_NUMBER; a missing number counts as 0, so such a rule
                                // never receives tasks.
                                if (taskAssignRuleService.GetAlreadyTaskCount(TaskAssignOrderType.StockUp.Ordinal().ToString(), p) 
                                    < result.TASK_ASSIGN_NUMBER.GetValueOrDefault())
                                {
                                    taskAssignRuleService.AssignTask(TaskAssignOrderType.StockUp.Ordinal().ToString());
                                    isAssigned = true;
                                }
                                else if (IsIncludeAllWarehouseTask)
                                {
                                    // IsIncludeAllWarehouseTask here is this service's own
                                    // property, not the rule service's; only when it is true is a
                                    // full user remembered and skipped later.
                                    alreadyAssignUserIds.Add(userId);
                                }
                            }
                        }
                        else if (taskAssignStrategy == TaskAssignStrategy.Balance && result == results.Last()
                            && !string.IsNullOrEmpty(minUserAssignId))
                        {
                            // When the last rule's user has no payload but a minimum was already
                            // found, the whole group is marked handled for the final Balance
                            // assignment.
                            isAssigned = true;
                            payload = groupStockup.ToList();
                        }
                        if (isAssigned)
                        {
                            // Handled stockups leave waitAssign, and the pass stops early once the
                            // group is empty.
                            waitAssign.RemoveAll(payload);
                            if (waitAssign.Count == 0)
                            {
                                break;
                            }
                        }
                    }
                    // Anything left after trying every rule, e.g. every covering user at quota,
                    // aborts with the same message as the unmatched check.
                    if (waitAssign.Count > 0)
                    {
                        var residualOrderIds = waitAssign.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                        throw new BusinessException(string.Format(C.R("TaskPerformance_000846"), C.R("SHIPPING_ORDER_ID"), string.Join(",", residualOrderIds), string.Join(",", 
                                waitAssign.Select(n => $"{C.R("SKU_ID")}[{n.SKU_ID}]{C.R("LOC")}[{n.LOC}]"))));
                    }
                    // The Balance winner receives the whole group in one AssignTask call; the rule
                    // service keeps the rule set by the last Init in the pass.
                    if (taskAssignStrategy == TaskAssignStrategy.Balance && !string.IsNullOrEmpty(minUserAssignId))
                    {
                        taskAssignRuleService.SetStockupsTask(groupStockup.ToList());
                        taskAssignRuleService.SetUserId(minUserAssignId);
                        taskAssignRuleService.AssignTask(TaskAssignOrderType.StockUp.Ordinal().ToString());
                    }
                }
            }
            // The rule that drove grouping is kept in autoAssignUsedRule once all groups are
            // assigned; early returns and exceptions leave it unchanged.
            autoAssignUsedRule = firstRule;
        }
    }
}
