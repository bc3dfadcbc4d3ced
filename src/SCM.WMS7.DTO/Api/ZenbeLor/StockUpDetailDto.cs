/*
 * Stock-up status for a group of SKUs, with per-SKU rows in StockUpSkuList and three UDF fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.ZenbeLor
{
    public class StockUpDetailDto
    {
        public string SSD_UDF1 { get; set; }
        public string SSD_UDF3 { get; set; }
        public int SSD_UDF4 { get; set; }
        public string STOCKUP_STATUS { get; set; }
        /// <summary>
        /// Typed as object, so it can hold any value and readers must cast it.
        /// </summary>
        public object STOCKUP_STATUS_SC { get; set; }
        public List<StockUpSkuDetailDto> StockUpSkuList { get; set; }
    }
}
