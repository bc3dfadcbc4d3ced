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
        /// When the receipt constraint yields receipts, only those are processed, in batches;
        /// otherwise all receipts are processed. Init must be called first.
        /// </summary>
        public Dictionary<string, AnalysisRdhDTO> Analysis()
        {
            var receiptIds = GetConstraintReceiptIds();
            if (receiptIds.Any())
            {
                var batch = new BatchProcess<string>(receiptIds);
                while (!batch.IsProcessEnd)
                {
                    var data = batch.GetProcessData();
                    AnalysisRdhs(data);
                }
            }
            else
            {
                AnalysisRdhs(null);
            }

            return skuRdhs;
        }

        /// <summary>
        /// Returns an empty list when the rule has no receipt constraint or it has no detail rows,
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
            return new List<string>();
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
