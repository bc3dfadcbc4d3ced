/*
 * Holds total picked and total stockup quantities, each a nullable decimal that stays null when
 * unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CommonEnumerate
{
    public class ShippingStockupDetailSummaryDTO
    {
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public decimal? TOTAL_STOCKUP_QTY { get; set; }
    }
}
