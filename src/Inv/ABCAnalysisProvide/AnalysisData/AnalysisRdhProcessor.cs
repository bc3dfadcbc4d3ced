using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Inv;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnalysisData
{
    public partial class AnalysisRdhProcessor
    {
        CrudRepositoryBase repo;
        ABCExecuteAnalysisEditDTO request;
        QueryModel filter;
        abc_rule rule;
        Dictionary<string, AnalysisRdhDTO> skuRdhs;

        public void Init(ABCExecuteAnalysisEditDTO request, QueryModel filter, abc_rule rule)
        {
            this.request = request;
            this.filter = filter;
            this.rule = rule;

            skuRdhs = new Dictionary<string, AnalysisRdhDTO>();
        }

        public AnalysisRdhProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// When the rule has a receipt constraint, only the receipts it yields are processed, in batches;
        /// otherwise all receipts are processed. Init must be called first.
        /// </summary>
        public Dictionary<string, AnalysisRdhDTO> Analysis()
        {
            var receiptIds = GetConstraintReceiptIds();
            if (receiptIds?.Any() == true)
            {
                var batch = new BatchProcess<string>(receiptIds);
                while (!batch.IsProcessEnd)
                {
                    var data = batch.GetProcessData();
                    AnalysisRdhs(data);
                }
            }
            else if (receiptIds == null)
            {
                AnalysisRdhs(null);
            }

            return skuRdhs;
        }

        /// <summary>
        /// The received lines of the period (RECEIPT_DATE, in 30-day slices as AnalysisPickProcessor walks the picks),
        /// only of these receipts when given: per owner and SKU the received quantity and the distinct receipts.
        /// </summary>
        private void AnalysisRdhs(List<string> receiptIds)
        {
            var startDate = request.ABC_ANALYSIS_START_DATE.Value.Date;
            var endDate = request.ABC_ANALYSIS_END_DATE.Value.Date.AddDays(1);
            while (startDate < endDate)
            {
                var sliceEndDate = startDate.AddDays(30);
                if (sliceEndDate > endDate)
                {
                    sliceEndDate = endDate;
                }
                var query = repo.GetQueryableByQuery<receipt_detail_history>(c => c.RECEIPT_DATE >= startDate && c.RECEIPT_DATE < sliceEndDate && c.RECEIVED_QTY > 0);
                if (receiptIds != null)
                {
                    query = query.Where(x => receiptIds.Contains(x.RECEIPT_ID));
                }
                foreach (var g in query.Select(x => new { x.OWNER_ID, x.SKU_ID, x.RECEIVED_QTY, x.RECEIPT_ID }))
                {
                    var key = CommonMethod.GenerateUniqueKey(g.OWNER_ID, g.SKU_ID);
                    var skuRdh = skuRdhs.GetValueOrDefault(key);
                    if (skuRdh == null)
                    {
                        skuRdh = new AnalysisRdhDTO { OWNER_ID = g.OWNER_ID, SKU_ID = g.SKU_ID, RECEIPT_IDS = new HashSet<string>() };
                        skuRdhs.Add(key, skuRdh);
                    }
                    skuRdh.INBOUND_QTY += g.RECEIVED_QTY.GetValueOrDefault();
                    skuRdh.RECEIPT_IDS.Add(g.RECEIPT_ID);
                }
                startDate = sliceEndDate;
            }
        }

        /// <summary>
        /// Returns null when the rule has no receipt constraint or it has no detail rows,
        /// which makes the analysis cover all receipts.
        /// </summary>
        private List<string> GetConstraintReceiptIds()
        {
            if (!string.IsNullOrEmpty(rule?.RP_CONSTRAINT_ID))
            {
                var constraints = repo.GetByQuery<constraints_detail>(x => x.CONSTRAINT_ID == rule.RP_CONSTRAINT_ID);
                if (constraints.Any())
                {
                    var receiptquery = constraints.ToRuleSetValue().ToSearchQuery();
                    return repo.GetQueryableByQuery<v_receipt_list>().Where(receiptquery).Select(x => x.RECEIPT_ID).ToList();
                }
            }
            return null;
        }
    }

    public class AnalysisRdhDTO
    {
        public string OWNER_ID { get; set; }

        public string SKU_ID { get; set; }

        public decimal INBOUND_QTY { get; set; }

        public HashSet<string> RECEIPT_IDS { get; set; }

        /// <summary>
        /// Inbound frequency is the number of distinct receipts for the item, zero when no receipt
        /// set exists.
        /// </summary>
        public decimal INBOUND_FREQUENCY => RECEIPT_IDS?.Count ?? 0;
    }
}
