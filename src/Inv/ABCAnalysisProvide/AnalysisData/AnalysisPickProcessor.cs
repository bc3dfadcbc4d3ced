/*
 * Builds pick statistics per owner and SKU over the request's date range. Init stores the request,
 * filter and rule and creates an empty result map. Analysis then turns the rule's order
 * constraint, if any, into order IDs, and runs AnalysisPicks either once over all orders or once
 * per batch of those IDs. Every run walks the range in 30-day slices and folds each matching
 * shipped line into the shared map, so the results of all batches add up. Init must run before
 * Analysis, because the map is created only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnalysisData
{
    public class AnalysisPickProcessor
    {
        CrudRepositoryBase repo;
        ABCExecuteAnalysisEditDTO request;
        QueryModel filter;
        abc_rule rule;
        /// <summary>
        /// Keyed by CommonMethod.GenerateUniqueKey of owner and SKU, so each pair has one entry,
        /// which every batch and slice adds to.
        /// </summary>
        Dictionary<string, AnalysisPickDTO> skuPicks;

        public void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule)
        {
            this.request = request;
            this.filter = filter;
            this.rule = rule;

            skuPicks = new Dictionary<string, AnalysisPickDTO>();
        }

        public AnalysisPickProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// When the rule has an order constraint, only the orders it yields are counted, fed in
        /// batches; otherwise every order matching the filter is counted. A constraint that matches
        /// no orders therefore counts none.
        /// </summary>
        public List<AnalysisPickDTO> Analysis()
        {
            var orderIds = GetConstraintOrderIds();
            if (orderIds?.Any() == true)
            {
                // Each batch repeats the whole date walk, limited to that batch's order IDs.
                var batch = new BatchProcess<string>(orderIds);
                while (!batch.IsProcessEnd)
                {
                    var data = batch.GetProcessData();
                    AnalysisPicks(data);
                }
            }
            else if (orderIds == null)
            {
                AnalysisPicks();
            }

            return skuPicks.Values.ToList();
        }

        private void AnalysisPicks(List<string> orderIds = null)
        {
            int cycle = 30;
            var startDate = request.ABC_ANALYSIS_START_DATE.Value.Date;
            // Adding one day makes the end day inclusive, and Value throws if a date is unset.
            // Example: a range from day 0 to day 44 gives endDate day 45 and the slices [0,30) and
            // [30,45).
            var endDate = request.ABC_ANALYSIS_END_DATE.Value.Date.AddDays(1);
            while (startDate < endDate)
            {
                var cawbEndDate = startDate.AddDays(cycle);
                if (cawbEndDate > endDate)
                {
                    cawbEndDate = endDate;
                }
                // Keeps only lines picked inside the slice with a positive shipped quantity that
                // also match the caller's filter.
                var query = repo.GetQueryableByQuery<v_abc_execute_analysis>(c => c.PICKED_DATE >= startDate && c.PICKED_DATE < cawbEndDate && c.SHIPPED_QTY > 0).Where(filter);
                if (orderIds != null)
                {
                    query = query.Where(x => orderIds.Contains(x.SHIPPING_ORDER_ID));
                }
                foreach (var g in query.Select(x => new
                {
                    x.OWNER_ID,
                    x.SKU_ID,
                    x.SKU_OWNER_ID,
                    x.SHIPPED_QTY,
                    x.SHIPPING_ORDER_ID
                }))
                {
                    var key = CommonMethod.GenerateUniqueKey(g.OWNER_ID, g.SKU_ID);
                    var skuPick = skuPicks.GetValueOrDefault(key);
                    if (skuPick == null)
                    {
                        skuPick = new AnalysisPickDTO
                        {
                            OWNER_ID = g.OWNER_ID,
                            SKU_ID = g.SKU_ID,
                            SKU_OWNER_ID = g.SKU_OWNER_ID,
                            ORDER_IDS = new HashSet<string>{ g.SHIPPING_ORDER_ID }
                        };
                        skuPicks.Add(key, skuPick);
                    }
                    // A null quantity counts as zero.
                    skuPick.SHIPPED_QTY += g.SHIPPED_QTY.GetValueOrDefault();
                    // This counts rows, not orders: two lines of one order add 2 here but only 1
                    // to ORDER_IDS, which IK reports.
                    skuPick.PICK_FREQUENCY += 1;
                    skuPick.ORDER_IDS.Add(g.SHIPPING_ORDER_ID);
                }

                startDate = cawbEndDate;
            }
        }

        /// <summary>
        /// Returns null when the rule has no order constraint or the constraint has no
        /// detail rows.
        /// </summary>
        private List<string> GetConstraintOrderIds()
        {
            if (!string.IsNullOrEmpty(rule?.SO_CONSTRAINT_ID))
            {
                var constraints = repo.GetByQuery<constraints_detail>(x => x.CONSTRAINT_ID == rule.SO_CONSTRAINT_ID);
                if (constraints.Any())
                {
                    var orderquery = constraints.ToRuleSetValue().ToSearchQuery();
                    // The detail rows become a dynamic search over v_shipping_list, and all the
                    // order IDs it matches are loaded before batching starts.
                    return repo.GetQueryableByQuery<v_shipping_list>().Where(orderquery).Select(x => x.SHIPPING_ORDER_ID).ToList();
                }
            }
            return null;
        }
    }

    public class AnalysisPickDTO 
    {
        public string OWNER_ID { get; set; }

        public string SKU_ID { get; set; }

        public string SKU_OWNER_ID { get; set; }

        public decimal PICK_FREQUENCY { get; set; }

        public decimal SHIPPED_QTY { get; set; }

        public HashSet<string> ORDER_IDS { get; set; }

        /// <summary>
        /// The number of distinct orders seen for this owner and SKU, or zero when the set is null.
        /// </summary>
        public decimal IK => ORDER_IDS?.Count ?? 0;
    }
}
