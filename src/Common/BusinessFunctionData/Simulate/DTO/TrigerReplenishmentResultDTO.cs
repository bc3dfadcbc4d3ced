/*
 * Output of the TrigerReplenishment step: totals across SKUs plus one detail entry for each SKU.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO
{
    /// <summary>
    /// For each SKU, the replenishment count and quantity are kept apart from the error count and
    /// quantity, along with the error messages.
    /// </summary>
    public class TrigerReplenishmentResultDetailDTO
    {
        public string SkuId { set; get; }
        public int ReplenishmentCount { set; get; }
        public decimal RepQty { set; get; }

        public int ErrorReplenishmentCount { set; get; }
        public decimal ErrorRepQty { set; get; }

        public List<string> ErrorMsgs { get; set; }
    }

    public class TrigerReplenishmentResultDTO
    {
        public int SkuCount { get; set; }
        public int ReplenishmentCount { set; get; }
        public List<TrigerReplenishmentResultDetailDTO> Details { set; get; }
    }
}
