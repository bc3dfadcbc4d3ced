/*
 * Per-SKU stock-up totals for an owner, holding the stock-up, picked and not-yet-stocked-up
 * quantities; each total is nullable, so null differs from 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.ZenbeLor
{
    public class StockUpSkuDetailDto
    {
        public string OWNER_ID { get; set; }
        public decimal? PICKED_SKU_TOTAL_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? STOCKUP_SKU_TOTAL_QTY { get; set; }
        public decimal? UN_STOCKUP_SKU_TOTAL_QTY { get; set; }
    }
}
