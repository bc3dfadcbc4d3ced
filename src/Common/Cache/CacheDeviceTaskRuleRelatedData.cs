/*
 * Loads the device task rule header and its details through the two-type rule base. It adds a
 * cached lookup of device_task_rule_default rows for the rule's first detail line, limited to the
 * FIELD values DEVICE_INTERACTIVE_TASK_ID and GUID.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheDeviceTaskRuleRelatedData:RuleRelatedDataBase<device_task_rule, device_task_rule_detail>, IDeviceTaskRuleRelatedData
    {
        private List<device_task_rule_default> dataDefaults;
        /// <summary>
        /// Holds the same repository instance that is passed to the base constructor.
        /// </summary>
        private CrudRepositoryBase repo;
        public CacheDeviceTaskRuleRelatedData(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo) : base(repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// Only a non-null result is cached: with no order or no detail it returns a new empty list
        /// and queries again on the next call. Once loaded, the list is kept for this object's
        /// lifetime, because Register doesn't clear it.
        /// </summary>
        public List<device_task_rule_default> GetDetailDataDefaults()
        {
            if (dataDefaults != null)
            {
                return dataDefaults;
            }
            // Only the first detail's LINE_ID takes part in the query.
            var detail = GetDetails().FirstOrDefault();
            var fields = new[] { nameof(device_task_rule_default.DEVICE_INTERACTIVE_TASK_ID), nameof(device_task_rule_default.GUID) };

            if (GetOrder() != null && detail != null)
            {

                var query = new QueryModel();
                query.Items.Add(new ConditionItem { Field = RuleIdField, Value = RuleId });
                query.Items.Add(new ConditionItem { Field = "LINE_ID", Value = detail.LINE_ID });
                query.Items.Add(new ConditionItem { Field = "FIELD", Method = QueryMethod.In, Value = fields });
                var data = repo.GetQueryableByQuery<device_task_rule_default>().Where(query);
                dataDefaults = data.ToList();
            }
            
            return dataDefaults ?? new List<device_task_rule_default>();
        }

        protected override string RuleIdField => nameof(device_task_rule.DEVICE_TASK_RULE_ID);
    }
}
