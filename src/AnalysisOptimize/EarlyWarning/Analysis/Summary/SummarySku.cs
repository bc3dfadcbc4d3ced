/*
 * The sku dimension sums rows that share the same owner and sku into one.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    public class SummarySku : SummaryBase
    {
        protected override string GetSummaryKey(vinventory inv)
        {
            return CommonMethod.GenerateUniqueKey(inv.OWNER_ID, inv.SKU_ID);
        }
    }
}
