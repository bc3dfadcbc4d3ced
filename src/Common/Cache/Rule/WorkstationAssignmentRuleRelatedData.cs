/*
 * Caches the sort rows of the registered workstation assignment rule, beside the rule and detail
 * rows kept by the base class. GetDetailSorts can narrow the sorts to one LINE_ID, and Reset
 * clears the sort cache together with the base data.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    /// <summary>
    /// 规则
    /// </summary>
    public class WorkstationAssignmentRuleRelatedData : RuleRelatedDataBase<workstation_assignment_rule, workstation_assignment_rule_detail>, IWorkstationAssignmentRuleRelatedData
    {
        public WorkstationAssignmentRuleRelatedData(CrudRepositoryBase repo) : base(repo)
        {

        }

        private List<workstation_assignment_rule_sort> detailSorts;

        protected override string RuleIdField => "WS_ASSIGNMENT_RULE_ID";

        public List<workstation_assignment_rule_sort> GetDetailSorts(decimal lineId)
        {
            return GetDetailSorts()?.Where(x => x.LINE_ID == lineId)?.ToList();
        }

        public List<workstation_assignment_rule_sort> GetDetailSorts()
        {
            // A list that IsEmpty reports as non-empty is reused; otherwise the rows are fetched
            // again, so a rule with no sort rows is queried on every call.
            if (!detailSorts.IsEmpty())
            {
                return detailSorts;
            }

            // When no rule is found for the id, nothing is queried and an empty list is returned.
            if (GetOrder() != null)
            {
                detailSorts = aizu.GetByQuery<workstation_assignment_rule_sort>(x => x.WS_ASSIGNMENT_RULE_ID == RuleId);
            }

            return detailSorts ?? new List<workstation_assignment_rule_sort>();
        }

        protected override void Reset()
        {
            base.Reset();
            detailSorts = null;
        }
    }
}
