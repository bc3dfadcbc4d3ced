/*
 * Counts replenishments per owner and SKU over the request's date range. Init stores the request,
 * filter and rule. Analysis reads only the request's dates and walks the range in 30-day slices.
 * It adds one per replenishment row to a map that it builds fresh on each call.
 */
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnalysisData
{
    public class AnalysisRepProcessor
    {
        CrudRepositoryBase repo;
        ABCExecuteAnalysisEditDTO request;
        QueryModel filter;
        abc_rule rule;

        public void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule)
        {
            this.request = request;
            this.filter = filter;
            this.rule = rule;
        }

        public AnalysisRepProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// The replenishment frequency of the period: the replenishments created in it (CREATED_DATE, in 30-day slices as
        /// AnalysisPickProcessor walks the picks), counted per owner and SKU, keyed like AnalysisRdhProcessor.Analysis.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, AnalysisRepDTO> Analysis()
        {
            var skuReps = new System.Collections.Generic.Dictionary<string, AnalysisRepDTO>();
            var startDate = request.ABC_ANALYSIS_START_DATE.Value.Date;
            // One day is added so the end day is included, and Value throws if a date is unset.
            var endDate = request.ABC_ANALYSIS_END_DATE.Value.Date.AddDays(1);
            while (startDate < endDate)
            {
                var sliceEndDate = startDate.AddDays(30);
                if (sliceEndDate > endDate)
                {
                    sliceEndDate = endDate;
                }
                // Every replenishment row created in the slice counts, whatever its quantity or
                // status.
                foreach (var g in repo.GetQueryableByQuery<replenishment>(c => c.CREATED_DATE >= startDate && c.CREATED_DATE < sliceEndDate).Select(x => new { x.OWNER_ID, x.SKU_ID }))
                {
                    var key = SCM.WMS7.Service.Common.CommonMethod.GenerateUniqueKey(g.OWNER_ID, g.SKU_ID);
                    // The first row for a key creates the entry with a frequency of zero, which
                    // the increment below raises to 1.
                    if (!skuReps.TryGetValue(key, out var skuRep))
                    {
                        skuRep = new AnalysisRepDTO { OWNER_ID = g.OWNER_ID, SKU_ID = g.SKU_ID };
                        skuReps.Add(key, skuRep);
                    }
                    // Example: three replenishments for one owner and SKU within the range give
                    // REP_FREQUENCY 3.
                    skuRep.REP_FREQUENCY += 1;
                }
                startDate = sliceEndDate;
            }
            return skuReps;
        }
    }

    public class AnalysisRepDTO
    {
        public string OWNER_ID { get; set; }

        public string SKU_ID { get; set; }

        public decimal REP_FREQUENCY { get; set; }
    }
}
