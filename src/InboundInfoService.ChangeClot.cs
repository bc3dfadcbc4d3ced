using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService
    {
        /// <summary>
        /// Called by InboundInfoService.44.cs with the lots from the hidden wdt5t4.wdt5t5() (src/wdt5t4.cs).
        /// Nothing in the first commit shows how those lots land on the pallet rows, so it refuses
        /// like its input.
        /// </summary>
        private void ChangeClot<T>(List<lot_template_detail> templateList, List<receipt_detail_lpn> receiptDetailLpns, List<T> skuTemplates, List<string> clots)
        {
            throw new NotSupportedException("ChangeClot works on the lots of the hidden wdt5t4.wdt5t5(), which are not known.");
        }
    }
}
