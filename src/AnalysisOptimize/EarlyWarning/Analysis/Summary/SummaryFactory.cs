using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    /// <summary>
    /// Picks the summary method for a rule detail, either per lot, per sku or per vendor.
    /// </summary>
    public class SummaryFactory
    {
        private readonly IWmsWorkContext context;

        public SummaryFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// The summary of the line's SUMMARY_DIMENSION; the code is the class name: the tree shows no other code ("Lot" ->
        /// SummaryLot, "Sku" -> SummarySku, "Vendor" -> SummaryVendor).
        /// </summary>
        public ISummary Create(early_warning_rule_detail ruleDetail)
        {
            switch (ruleDetail.SUMMARY_DIMENSION?.ToLowerInvariant())
            {
                case "lot": return context.Resolve<SummaryLot>();
                case "sku": return context.Resolve<SummarySku>();
                case "vendor": return context.Resolve<SummaryVendor>();
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预警汇总维度[{0}]不存在"), ruleDetail.SUMMARY_DIMENSION));
            }
        }
    }
}
