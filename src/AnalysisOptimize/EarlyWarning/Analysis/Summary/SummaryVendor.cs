/*
 * The vendor dimension sums rows per owner, sku and vendor, so one sku from two vendors stays two
 * rows.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    public class SummaryVendor : SummaryBase
    {
        protected override string GetSummaryKey(vinventory inv)
        {
            return CommonMethod.GenerateUniqueKey(inv.OWNER_ID, inv.SKU_ID, inv.VENDOR_ID);
        }
    }
}
