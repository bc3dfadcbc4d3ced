/*
 * Assigns stock-up tasks to warehouse users automatically, using their "PK" licences and the
 * assignment rules attached to them. Each stock-up row is tested against every auto-assign rule,
 * using the rule's stored filters and, for some fields, a lookup in v_sku_list. Every row must
 * match at least one rule, and all matched rules must agree on assign mode, order dimension,
 * strategy and the two location-converge flags. The rows are then grouped by assign mode. For each
 * group, candidate users are tried in ASSIGN_PRIORITY order through ITaskAssignRuleService, which
 * keeps the current rows, rule and user from the Set/Init calls until AssignTask runs.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.TaskPerformance
{
    public partial class UserLisenseService : BaseService, IUserLisenseService
    {
        /// <summary>
        /// Throws BusinessException when a row matches no rule or the matched rules disagree on a
        /// shared setting. Returns without assigning when no licence exists or no rule is set up
        /// for manual auto-assignment.
        /// </summary>
        public void AutoAssignOrderStockupTaskBak(List<v_shipping_stockup_assign_task> stockups)
        {
            var lisences = _unity.Resolve<UserLisenceMethod>().GetUserLisenseByType("PK");
            if (lisences.Count == 0)
            {
                return;
            }

            // Rule ids from all licences, deduplicated, so the filters for every rule load in one
            // query and are split per rule in memory later.
            List<string> ruleIds = lisences.SelectMany(x => x.DETAIL_RULES.Select(r => r.RULE_ID)).Distinct().ToList();

            List<task_assign_rule_filter> ruleFilters = _crud.GetQueryableByQuery<task_assign_rule_filter>(n => ruleIds.Contains(n.TASK_ASSIGN_RULE_ID)).AsNoTracking().ToList();


            Dictionary<LisenceRuleData, Tuple<WhUserLisence, List<v_shipping_stockup_assign_task>>> dic =
                new Dictionary<LisenceRuleData, Tuple<WhUserLisence, List<v_shipping_stockup_assign_task>>>();
            // Maps each stock-up row to the rules that matched it, at most one per licence because
            // of the break below. Rows matching nothing get no entry, and the count check after
            // the loop turns that into an error.
            var stockupRuleMap = new Dictionary<v_shipping_stockup_assign_task, List<LisenceRuleData>>();
            // Set once any rule is eligible for auto-assignment, even if that rule then matches
            // nothing. If it stays false, the method returns quietly instead of throwing for
            // unmatched rows.
            bool inRule = false;
            foreach (var item in stockups)
            {
                foreach (var lisence in lisences)
                {
                    foreach (var rule in lisence.DETAIL_RULES)
                    {
                        // Wrapping the single row in an in-memory queryable lets the same
                        // rule-filter builder test just this row; an empty result means the rule
                        // rejects it.
                        var queryResult = new[] { item }.AsQueryable();
                        // Only rules whose get mode is Manual and whose auto-assign flag is "Y"
                        // take part.
                        if (rule.TASK_GET_MODE != TaskAssignType.Manual.Ordinal().ToString() || rule.IS_AUTO_ASSIGN_TASK != "Y")
                        {
                            //不分配
                            continue;
                        }

                        inRule = true;

                        // A rule with no assign mode still counts for inRule but is never matched,
                        // so a row covered only by such rules ends in the unmatched-row error.
                        if (string.IsNullOrEmpty(rule.TASK_ASSIGN_MODE))
                        {
                            continue;
                        }

                        var query = ruleFilters.Where(n => n.TASK_ASSIGN_RULE_ID == rule.RULE_ID).ToList();
                        queryResult = BuildRuleQuery(queryResult, lisence, rule, query);

                        // Filters on fields listed in RuleFieldNeedCheck are checked a second way.
                        // They become a SQL condition on v_sku_list, and the row passes only if
                        // its OWNER_ID and SKU_ID pair is among the SKUs that satisfy it.
                        var ruleFieldNeedCheck = query.Where(n => RuleFieldCheckEntity.RuleFieldNeedCheck.Contains(n.RULE_FIELD)).ToList();
                        if (ruleFieldNeedCheck.Count > 0)
                        {
                            string checkSqlWhere = QtRuleSet.BuildSqlWhereByRule(ruleFieldNeedCheck.Select(n => new RuleSetValue()
                            {
                                Field = n.RULE_FIELD,
                                Method = (RuleSetMethod)n.OPERATE_METHOD,
                                Value = n.RULE_VALUE,
                                Value2 = n.RULE_VALUE2,
                                IsIgnoreParseField = true
                            }).ToList()).ToString();

                            var skus = _unitofWork.DataContext.v_sku_list.AsNoTracking().AsQueryable();
                            // An empty condition leaves the SKU list unfiltered, so every
                            // owner/SKU pair in v_sku_list qualifies.
                            if (!string.IsNullOrEmpty(checkSqlWhere))
                            {
                                skus = skus.Where($"({checkSqlWhere})");
                            }

                            // Materialised to a list, so the owner/SKU match below runs in memory
                            // against the single row.
                            var skuInfos = skus.Select(x => new { x.OWNER_ID, x.SKU_ID }).ToList();

                            queryResult = queryResult.Where(s => skuInfos.Any(w => w.OWNER_ID == s.OWNER_ID && w.SKU_ID == s.SKU_ID));
                        }

                        if (queryResult != null)
                        {
                            // A count of 1 means the row survived every filter of this rule. The
                            // break then stops testing this licence's remaining rules, so only its
                            // first matching rule counts, and testing moves on to the next
                            // licence.
                            if (queryResult.ToList().Count == 1)
                            {
                                if (!stockupRuleMap.ContainsKey(item))
                                {
                                    stockupRuleMap.Add(item, new List<LisenceRuleData>());
                                }
                                stockupRuleMap[item].Add(rule);
                                break;
                            }
                        }
                    }
                }

            }

            if (!inRule)
            {
                return;
            }

            // Every row must have matched at least one rule; otherwise the shipping order ids of
            // the unmatched rows go into the error.
            if (stockups.Count != stockupRuleMap.Count)
            {
                var diffStockups = stockups.Except(stockupRuleMap.Keys).ToList();
                List<string> diffShippingOrderIds = diffStockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                throw new BusinessException(string.Format(C.R("TaskPerformance_000846"), C.R("SHIPPING_ORDER_ID"), string.Join(",", diffShippingOrderIds),
                    string.Join(",", diffStockups.Select(n => n.SHIPPING_ORDER_ID))));
            }

            // All matched rules, duplicates included. Each following Distinct check needs exactly
            // one value across them, with null as a value of its own; for example, modes
            // {BATCH_NORMAL, null} give a count of 2 and throw.
            var totalLisenceRuleDatas = stockupRuleMap.SelectMany(n => n.Value).ToList();
            var assignMode = totalLisenceRuleDatas.Select(n => n.TASK_ASSIGN_MODE).Distinct().ToList();
            if (assignMode.Count != 1)
            {
                // Null values are shown as a fixed placeholder text in the message.
                throw new BusinessException(string.Format(C.R("TaskPerformance_000847"), C.R("TASK_ASSIGN_MODE"), string.Join(",", assignMode.Select(n =>
                {
                    if (n != null)
                    {
                        return n;
                    }
                    else
                    {
                        return "空值";
                    }
                }))));
            }

            var orderAssginDim = totalLisenceRuleDatas.Select(n => n.ORDER_ASSIGN_DIMENSION).Distinct().ToList();
            if (orderAssginDim.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000847"), C.R("ORDER_ASSIGN_DIMENSION"), string.Join(",", orderAssginDim.Select(n =>
                {
                    if (n != null)
                    {
                        return n;
                    }
                    else
                    {
                        return "空值";
                    }
                }))));
            }

            var taskAssignStrategy = totalLisenceRuleDatas.Select(n => n.TASK_ASSIGN_STRATEGY).Distinct().ToList();
            if (taskAssignStrategy.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000847"), C.R("TASK_ASSIGN_STRATEGY"), string.Join(",", taskAssignStrategy.Select(n =>
                {
                    if (n != null)
                    {
                        return n;
                    }
                    else
                    {
                        return "空值";
                    }
                }))));
            }

            var isAutoLocConverge = totalLisenceRuleDatas.Select(n => n.IS_AUTO_LOC_CONVERGE).Distinct().ToList();
            if (isAutoLocConverge.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000848"), C.R("IS_AUTO_LOC_CONVERGE")));
            }

            var isFilterLocConvergeStatus = totalLisenceRuleDatas.Select(n => n.IS_FILTER_LOC_CONVERGE_STATUS).Distinct().ToList();
            if (isFilterLocConvergeStatus.Count != 1)
            {
                throw new BusinessException(string.Format(C.R("TaskPerformance_000848"), C.R("IS_FILTER_LOC_CONVERGE_STATUS")));
            }

            // First finds an element here, because reaching this point means stockups is non-empty
            // and every row has at least one rule. The shared settings below are read from this
            // rule.
            var first = totalLisenceRuleDatas.First();
            List<Tuple<List<v_shipping_stockup_assign_task>, List<KeyValuePair<LisenceRuleData, WhUserLisence>>>> group
                = new List<Tuple<List<v_shipping_stockup_assign_task>, List<KeyValuePair<LisenceRuleData, WhUserLisence>>>>();
            // Reverse lookup from each rule to its owning licence, used to pair every candidate
            // rule with its user. Dictionary.Add throws if the same rule key comes up twice.
            var map = new Dictionary<LisenceRuleData, WhUserLisence>();
            foreach (var lisence in lisences)
            {
                foreach (var rule in lisence.DETAIL_RULES)
                {
                    map.Add(rule, lisence);
                }
            }

            var orderAssignDimension = first.ORDER_ASSIGN_DIMENSION.ToEnum<OrderAssignDimension>();
            var orderAssignStrategy = first.TASK_ASSIGN_STRATEGY.ToEnum<TaskAssignStrategy>().GetValueOrDefault();
            // Merge mode puts all rows in one group with every matched rule as a candidate, but
            // only when the first row has a wave id. Merge mode without one falls through to the
            // per-row branch at the end.
            if (first.TASK_ASSIGN_MODE == TaskAssignMode.BATCH_MERGE.Ordinal().ToString() && !string.IsNullOrEmpty(stockups.First().WAVE_ID))
            {
                group.Add(new Tuple<List<v_shipping_stockup_assign_task>, List<KeyValuePair<LisenceRuleData, WhUserLisence>>>(stockupRuleMap.Keys.ToList(), stockupRuleMap.SelectMany(n => n.Value).OrderBy(n => n.ASSIGN_PRIORITY).Select(n => new KeyValuePair<LisenceRuleData, WhUserLisence>(n, map[n])).ToList()));
            }
            else if (first.TASK_ASSIGN_MODE == TaskAssignMode.BATCH_NORMAL.Ordinal().ToString())
            {
                // Rows are grouped per shipping order and per area or zone: the 按区 member picks
                // AREA_ID and any other dimension picks ZONE_ID. A null dimension uses an empty
                // value, so rows group by order only. For example, one order with rows in zones Z1
                // and Z2 gives two groups.
                var batch = new Dictionary<string, List<v_shipping_stockup_assign_task>>();
                foreach (var item in stockupRuleMap)
                {
                    string assignDimension = string.Empty;
                    if (orderAssignDimension != null)
                    {
                        assignDimension = orderAssignDimension == OrderAssignDimension.按区 ? item.Key.AREA_ID : item.Key.ZONE_ID;
                    }
                    var key = CommonMethod.GenerateUniqueKey(item.Key.SHIPPING_ORDER_ID, assignDimension); //订单号_分配维度
                    if (!batch.ContainsKey(key))
                    {
                        batch.Add(key, new List<v_shipping_stockup_assign_task>());
                    }
                    batch[key].Add(item.Key);
                }
                foreach (var lisence in batch)
                {
                    // Each group's candidates are the distinct rules of its rows, in
                    // ASSIGN_PRIORITY order.
                    group.Add(new Tuple<List<v_shipping_stockup_assign_task>, List<KeyValuePair<LisenceRuleData, WhUserLisence>>>(lisence.Value,
                        lisence.Value.Select(n => stockupRuleMap[n]).SelectMany(n => n).Distinct().OrderBy(n => n.ASSIGN_PRIORITY)
                        .Select(n => new KeyValuePair<LisenceRuleData, WhUserLisence>(n, map[n]))
                        .ToList()));
                }
            }
            else
            {
                // Any other mode makes one group per row, with that row's own rules as candidates.
                foreach (var item in stockupRuleMap)
                {
                    group.Add(new Tuple<List<v_shipping_stockup_assign_task>, List<KeyValuePair<LisenceRuleData, WhUserLisence>>>(new List<v_shipping_stockup_assign_task>() { item.Key },
                        item.Value.OrderBy(n => n.ASSIGN_PRIORITY).Select(n => new KeyValuePair<LisenceRuleData, WhUserLisence>(n, map[n])).ToList()));
                }
            }

            // The service is resolved once and reused across groups. Because it carries state,
            // each SetStockupsTask/Init/SetUserId call must come before the AssignTask it drives.
            taskAssignRuleService = _unity.Resolve<ITaskAssignRuleService>();
            taskAssignRuleService.IsIncludeAllWarehouseTask = true; //出库任务均包含整板全箱
            // Unlike alreadyUsedUserIdInGroup, this list lives across all groups, so a user found
            // at or over quota stays excluded from later groups.
            List<string> alreadyUsedUserId = new List<string>(); //记录一工作组公平分配中已经存在出库任务的用户
            foreach (var item in group)
            {
                // Tracks the candidate with the fewest existing tasks for the even strategy.
                // Strict less-than keeps the earlier, higher-priority candidate on ties: counts
                // A=3, B=1, C=1 pick B.
                int minTaskCount = int.MaxValue;
                string minTaskCountUserId = null;
                LisenceRuleData minTaskCountRule = null;

                taskAssignRuleService.SetStockupsTask(item.Item1);
                List<string> alreadyUsedUserIdInGroup = new List<string>();
                foreach (var lisenceRuleData in item.Item2)
                {
                    // A user can appear through several rules; only their first, highest-priority
                    // rule in this group is tried.
                    if (alreadyUsedUserIdInGroup.Contains(lisenceRuleData.Value.UserId))
                    { //工作组分配相同用户时，根据优先级挑选优先的规则
                        continue;
                    }
                    alreadyUsedUserIdInGroup.Add(lisenceRuleData.Value.UserId);
                    // Counts the user's open work: stock-ups still New or PartStockup that are
                    // designated to them.
                    var additionalFilter = CommonMethod.BuildSearchParameters(new ConditionItem[] {
                        new ConditionItem()  { Field="STOCKUP_STATUS_SC", Method =QueryMethod.in_, Value=new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup } },
                        new ConditionItem()  { Field="DESIGNATE_BY",  Value= lisenceRuleData.Value.UserId  }
                    });

                    taskAssignRuleService.Init(WmsAutoMapper.Mapper.Map<LisenceRuleData, task_assign_rule_detail>(lisenceRuleData.Key));
                    taskAssignRuleService.SetUserId(lisenceRuleData.Value.UserId);
                    if (orderAssignStrategy == TaskAssignStrategy.TaskEvenly) //任务均衡
                    {
                        // A sole candidate is assigned at once without counting.
                        // minTaskCountUserId stays null, so the assignment after the loop does not
                        // repeat it.
                        if (item.Item2.Count == 1)
                        {
                            taskAssignRuleService.AssignTask(TaskAssignOrderType.StockUp.Ordinal().ToString());
                            break;
                        }
                        else
                        {
                            var taskCount = taskAssignRuleService.GetAlreadyTaskCount(TaskAssignOrderType.StockUp.Ordinal().ToString(), additionalFilter);
                            if (taskCount < minTaskCount)
                            {
                                minTaskCount = taskCount;
                                minTaskCountUserId = lisenceRuleData.Value.UserId;
                                minTaskCountRule = lisenceRuleData.Key;
                            }
                        }
                    }
                    else
                    {
                        // Quota strategy: the first candidate in priority order whose open count
                        // is below TASK_ASSIGN_NUMBER (null read as 0) gets the group, and the
                        // loop stops.
                        if (!alreadyUsedUserId.Contains(lisenceRuleData.Value.UserId))
                        {
                            if (taskAssignRuleService.GetAlreadyTaskCount(TaskAssignOrderType.StockUp.Ordinal().ToString(), additionalFilter) < lisenceRuleData.Key.TASK_ASSIGN_NUMBER.GetValueOrDefault())
                            {
                                taskAssignRuleService.AssignTask(TaskAssignOrderType.StockUp.Ordinal().ToString());
                                break;
                            }
                            else
                            {
                                // Reads the class's own IsIncludeAllWarehouseTask, not the
                                // service's. When it is set, a user at or over quota is skipped in
                                // all later groups.
                                if (IsIncludeAllWarehouseTask)
                                {
                                    alreadyUsedUserId.Add(lisenceRuleData.Value.UserId);
                                }
                            }
                        }
                    }
                }

                // The re-Init is needed because the service still holds the last candidate tried
                // in the loop, not the one with the fewest tasks. If no user was recorded, nothing
                // more is assigned for this group.
                if (orderAssignStrategy == TaskAssignStrategy.TaskEvenly && !string.IsNullOrEmpty(minTaskCountUserId))
                {
                    taskAssignRuleService.Init(WmsAutoMapper.Mapper.Map<LisenceRuleData, task_assign_rule_detail>(minTaskCountRule));
                    taskAssignRuleService.SetUserId(minTaskCountUserId);
                    taskAssignRuleService.AssignTask(TaskAssignOrderType.StockUp.Ordinal().ToString());
                }
            }

            // Records the rule whose shared settings governed this run; it is set only when the
            // method gets this far without returning or throwing.
            this.autoAssignUsedRule = first;
        }
    }
}
