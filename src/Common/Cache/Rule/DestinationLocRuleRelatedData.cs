/*
 * Caches the sort rows of the registered destination location rule, beside the rule and detail
 * rows kept by the base class. GetDetail finds one detail by GUID, and GetDetailSorts can narrow
 * the sorts to one line. Reset clears the sort cache together with the base data.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache.Rule
{
    /// <summary>
    /// 目标库位
    /// </summary>
    public class DestinationLocRuleRelatedData : RuleRelatedDataBase<destination_loc_rule, destination_loc_rule_detail>, IDestinationLocRuleRelatedData
    {
        public DestinationLocRuleRelatedData(CrudRepositoryBase repo) : base(repo)
        {

        }

        private List<destination_loc_rule_sort> detailSorts;

        protected override string RuleIdField => "DESTINATION_LOC_RULE_ID";

        public destination_loc_rule_detail GetDetail(string guId)
        {
            return GetDetails().FirstOrDefault(f => f.GUID == guId);
        }

        public List<destination_loc_rule_sort> GetDetailSorts(decimal lineId)
        {
            return GetDetailSorts()?.Where(x => x.LINE_ID == lineId)?.ToList();
        }

        public List<destination_loc_rule_sort> GetDetailSorts()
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
                detailSorts = aizu.GetByQuery<destination_loc_rule_sort>(x => x.DESTINATION_LOC_RULE_ID == RuleId);
            }

            return detailSorts ?? new List<destination_loc_rule_sort>();
        }

        protected override void Reset()
        {
            base.Reset();
            detailSorts = null;
        }
    }
}
