/*
 * Caches task dispatch rules, their detail rows and detail sort rows, building on a base class
 * that tracks the current rule id and its record. Rules are kept in a map by id, which GetAll
 * fills with every rule or RegisterByIds fills a batch at a time. Details are kept per rule id and
 * filled in bulk by RegisterByIds or one rule at a time by GetDetailsById. Sort rows belong only
 * to the current rule and load once GetOrder finds it.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 任务派发规则
    /// </summary>
    public class CacheTaskDispatchRuleRelatedData : RuleRelatedDataBase<task_dispatch_rule, task_dispatch_rule_detail>, ITaskDispatchRuleRelatedData
    {
        private Dictionary<string, task_dispatch_rule> rules;
        private Dictionary<string, List<task_dispatch_rule_detail>> details;
        private List<task_dispatch_rule_detail_sort> sorts;

        public CacheTaskDispatchRuleRelatedData(CrudRepositoryBase repo) : base(repo)
        {
        }

        protected override string RuleIdField => "TASK_DISPATCH_RULE_ID";

        /// <summary>
        /// 获取所有的规则
        /// </summary>
        /// <returns></returns>
        public List<task_dispatch_rule> GetAll()
        {
            // If RegisterByIds ran first, rules is already non-null, so GetAll returns only the
            // registered rules and does not load the rest.
            if (rules == null)
            {
                // ToDictionary throws if two rows share a TASK_DISPATCH_RULE_ID.
                rules = aizu.GetAll<task_dispatch_rule>().ToDictionary(t => t.TASK_DISPATCH_RULE_ID, v => v);
            }
            return rules.Values.ToList();
        }

        /// <summary>
        /// 通过ID注册规则
        /// </summary>
        /// <param name="ids"></param>
        public void RegisterByIds(IEnumerable<string> ids)
        {
            if (ids == null || ids.Count() == 0)
                return;
            if (rules == null)
                rules = new Dictionary<string, task_dispatch_rule>();

            var newIds = new List<string>();
            // Ids already in the map are skipped, so only the rest are queried; with A cached and
            // input A,B, only B is fetched.
            foreach (var id in ids)
            {
                if (!rules.ContainsKey(id))
                {
                    newIds.Add(id);
                }
            }
            List<task_dispatch_rule> newRules = aizu.GetByQuery<task_dispatch_rule>(n => newIds.Contains(n.TASK_DISPATCH_RULE_ID));
            if (newRules.Count > 0)
            {
                foreach (var newRule in newRules)
                {
                    // A result row whose id is already in the map is not added again.
                    if (!rules.ContainsKey(newRule.TASK_DISPATCH_RULE_ID))
                    {
                        rules.Add(newRule.TASK_DISPATCH_RULE_ID, newRule);
                    }
                }
            }
            var ruleIds = rules.Keys.ToList();

            // Details are reloaded for every cached rule, not just the new ones, and the whole map
            // is replaced. A rule with no detail rows gets no key and is loaded later by
            // GetDetailsById.
            details = aizu.GetByQuery<task_dispatch_rule_detail>(n => ruleIds.Contains(n.TASK_DISPATCH_RULE_ID))
                .GroupBy(n => n.TASK_DISPATCH_RULE_ID)
                .ToDictionary(n => n.Key, n => n.ToList());


        }

        public List<task_dispatch_rule_detail> GetDetailsById(string ruleId)
        {
            if (details == null)
            {
                details = new Dictionary<string, List<task_dispatch_rule_detail>>();
            }
            if (!details.ContainsKey(ruleId))
            {
                // The result is cached even when empty, so a rule with no details is queried only
                // once.
                details.Add(ruleId, aizu.GetByQuery<task_dispatch_rule_detail>(a=>a.TASK_DISPATCH_RULE_ID==ruleId));
            }
            return details[ruleId];
        }

        /// <summary>
        /// 获取任务派发规则明细
        /// </summary>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public task_dispatch_rule_detail GetDetail(decimal lineId)
        {
            // Returns null when no detail row has this line id.
            return GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
        }
        /// <summary>
        /// 获取任务派发规则明细排序
        /// </summary>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public List<task_dispatch_rule_detail_sort> GetDetailSorts(decimal lineId)
        {
            // This returns an empty list when there is no sort row for the line, or when
            // GetSorts returned null because no order was found.
            return GetSorts()?.Where(n => n.LINE_ID == lineId).ToList() ?? new List<task_dispatch_rule_detail_sort>();
        }

        /// <summary>
        /// 任务派发规则明细排序
        /// </summary>
        /// <returns></returns>
        private List<task_dispatch_rule_detail_sort> GetSorts()
        {
            if (sorts == null)
            {
                if (GetOrder() != null)
                {
                    // If GetOrder returns null, sorts stays null and is tried again on the next
                    // call.
                    sorts = aizu.GetByQuery<task_dispatch_rule_detail_sort>(n => n.TASK_DISPATCH_RULE_ID == RuleId);
                }
            }
            return sorts;
        }

        protected override void Reset()
        {
            base.Reset();
            // The details map is not cleared here, so entries from RegisterByIds or GetDetailsById
            // survive a reset.
            sorts = null;
            rules = null;
        }
    }
}
