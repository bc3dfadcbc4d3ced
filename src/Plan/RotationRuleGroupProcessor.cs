/*
 * Reorders and narrows a list of inventory rows for one rotation rule, using the rule's group
 * lines and their inventory filters. Init must run first: it stores the rule id and the shipping
 * order and detail that filter values are read from. Exceute then pulls together rows with equal
 * group-field values. When filters exist, it builds one dynamic query per group line from order
 * fields and concatenates the matches in LINE_ID order. The rule, its groups and its filters are
 * loaded lazily through the repository and cached on the instance.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService.Plan;
using Quantum.Framework;
using System.Collections;
using System.Collections.Generic;
using System.Transactions;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Plan
{
    public class RotationRuleGroupProcessor
    {
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public RotationRuleGroupProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        private string ruleId;
        private Dictionary<string, object> tableMaps;

        private rotation_rule rotationRule;
        /// <summary>
        /// Loaded on first read and cached. Init does not clear this or the other cached lists, so
        /// they stay tied to the ruleId that was current at that first read.
        /// </summary>
        private rotation_rule RotationRule
        {
            get
            {
                if (rotationRule == null)
                {
                    rotationRule = repo.Get<rotation_rule>(x => x.ROTATION_RULE_ID == ruleId);
                }
                return rotationRule;
            }
        }

        private List<rotation_rule_group> rotationRuleGroups;
        private List<rotation_rule_group> RotationRuleGroups
        {
            get
            {
                if (rotationRuleGroups == null)
                {
                    // Ordered by LINE_ID, so the group-field list and the filter map built from it
                    // follow line order.
                    rotationRuleGroups = repo.GetQueryableByQuery<rotation_rule_group>(x => x.ROTATION_RULE_ID == ruleId).OrderBy(x => x.LINE_ID).ToList();
                }
                return rotationRuleGroups;
            }
        }

        private List<rotation_rule_group_inv_filter> invFilters;
        private List<rotation_rule_group_inv_filter> InvFilters
        {
            get
            {
                if (invFilters == null)
                {
                    invFilters = repo.GetQueryableByQuery<rotation_rule_group_inv_filter>(x => x.ROTATION_RULE_ID == ruleId).OrderBy(x => x.LINE_ID).ToList();
                }
                return invFilters;
            }
        }


        /// <summary>
        /// Both objects are needed for filtering. InvFilter throws if either is null, so a call
        /// without a detail can still group but not filter.
        /// </summary>
        public void Init(string ruleId, v_shipping_list order, v_shipping_detail_list orderDetail)
        {
            this.ruleId = ruleId;

            tableMaps = new Dictionary<string, object>
            {
                {"SHIPPING_ORDER",order }
                , {"SHIPPING_ORDER_DETAIL",orderDetail}
            };
        }


        public IEnumerable<vinventory> Exceute(List<vinventory> invs)
        {
            // Without Init there is nothing to read filter values from, so the input is returned
            // unchanged.
            if (tableMaps == null || tableMaps.Count == 0)
            {
                return invs;
            }

            if (!IsInvGroup)
            {
                return invs;
            }

            string[] groupFields = RotationRuleGroups.Select(x => { return x.GROUP_FIELD; }).Distinct().ToArray();

            // GroupBy orders groups by each key's first appearance and keeps input order inside a
            // group, so flattening only pulls rows with equal keys together. Example: keys A,B,A,C
            // become A,A,B,C.
            invs = invs.GroupBy(x => { return CommonMethod.GenerateUniqueKey(x, groupFields); })
                .SelectMany(x => x.ToList()).ToList();

            if (InvFilters.Any())
            {
                invs = InvFilter(invs);
            }

            return invs;
        }

        private bool IsInvGroup
        {
            get
            {
                // Grouping applies only when the rule's flag is "Y" and it has at least one group
                // line. A missing rule also yields false.
                return RotationRule?.IS_INV_GROUP == "Y" && RotationRuleGroups.Any();
            }
        }

        private List<vinventory> InvFilter(List<vinventory> invs)
        {
            if (tableMaps.Any(x => x.Value == null))
            {
                throw new BusinessException("分组库存过滤只支持订单分配");
            }

            List<vinventory> lstRet = new List<vinventory>();
            Dictionary<decimal, List<RuleSetValue>> groupRules = GetGroupInvFieldValueMaps();

            foreach (var item in groupRules)
            {
                // A null entry marks a line with no filters. All remaining rows are appended and
                // processing stops. It can only be the last entry, since the map stops being built
                // there too.
                if (item.Value == null)
                {
                    lstRet.AddRange(invs);
                    break;
                }
                QueryModel searchQuery = item.Value.ToSearchQuery();
                List<vinventory> routeInvs = invs.AsQueryable().Where(searchQuery).ToList();
                lstRet.AddRange(routeInvs);

                invs.RemoveAll(routeInvs);
            }
            return lstRet;
        }

        private Dictionary<decimal, List<RuleSetValue>> GetGroupInvFieldValueMaps()
        {
            Dictionary<decimal, List<RuleSetValue>> ruleMaps = new Dictionary<decimal, List<RuleSetValue>>();
            foreach (var group in RotationRuleGroups)
            {
                // A filter belongs to a group line by sharing its LINE_ID.
                var invFilters = InvFilters.Where(x => x.LINE_ID == group.LINE_ID).ToList();
                if (!invFilters.Any())
                {
                    // The map ends at the first line without filters, so later lines are never
                    // added.
                    ruleMaps.Add(group.LINE_ID, null);
                    break;
                }

                List<RuleSetValue> ruleSetValues = new List<RuleSetValue>();
                foreach (var item in invFilters)
                {
                    // FILTER_TABLE selects the order or the detail stored by Init, and any other
                    // name gives null. Passing the value as dynamic makes the generic call bind T
                    // to its runtime type.
                    dynamic sourceTable = GetSourceTable(item);
                    dynamic filedValue = GetFieldValue(sourceTable, item.FILTER_FIELD);
                    // Each filter compares the inventory field INV_FIELD, using OPERATOR, against
                    // the current value of FILTER_FIELD on the order side.
                    ruleSetValues.Add(new RuleSetValue() { FiledValue = item.INV_FIELD, Op = item.OPERATOR, Val = filedValue });
                }
                // Dictionary.Add throws if two group lines share a LINE_ID.
                ruleMaps.Add(group.LINE_ID, ruleSetValues);
            }

            return ruleMaps;
        }

        private object GetSourceTable(rotation_rule_group_inv_filter filter)
        {
            if (tableMaps.ContainsKey(filter.FILTER_TABLE))
            {
                return tableMaps[filter.FILTER_TABLE];
            }

            return null;
        }

        private dynamic GetFieldValue<T>(T source, string Field)
        {
            // Returns null when no property of that name is found on T. That null then becomes the
            // filter's comparison value.
            var pi = ReflectionTool.GetPropertyInfoFromCache(typeof(T), Field);
            if (pi == null)
            {
                return null;
            }
            return pi.GetValue(source);

        }
    }
}
