/*
 * Summary of a set of wave orders. It holds order, SKU and line counts, quantity totals, pick and
 * stockup detail rows, order ids to remove, and per-line details in SearchWaveOrderDataDTO.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO
{
    public class SearchWaveOrderDataOutputDTO
    {
        public int OrderCount { get; set; }
        public int SkuCount { get; set; }

        public int AllocatedLineCount { get; set; }

        public int StockupLineCount { get; set; }

        /// <summary>
        /// The totals are non-nullable, while the matching quantities in each
        /// SearchWaveOrderDataDTO line are nullable.
        /// </summary>
        public decimal AllocatedQty { get; set; }

        public decimal PickedQty { get; set; }

        public decimal ShippedQty { get; set; }

        public decimal StockupQty { get; set; }

        public bool IsCreatePickTask { get; set; }

        public string DistributionMode { get; set; }

        public List<shipping_pick_detail> Picks { get; set; }

        public List<shipping_stockup_detail> Stockups { get; set; }

        public List<string> RemoveOrderIds { get; set; }

        public List<SearchWaveOrderDataDTO> Details { get; set; }
    }
}
