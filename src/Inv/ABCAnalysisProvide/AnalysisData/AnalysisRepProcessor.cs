using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide.AnalysisData
{
    /// <summary>
    /// Holds the request, filter and rule for replenishment figures; Init must be called before
    /// use.
    /// </summary>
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
    }

    public class AnalysisRepDTO
    {
        public string OWNER_ID { get; set; }

        public string SKU_ID { get; set; }

        /// <summary>
        /// Replenishment frequency per owner and item.
        /// </summary>
        public decimal REP_FREQUENCY { get; set; }
    }
}
