/*
 * Links a waybill and a location UDF value to a stock-up quantity that stays null when unknown.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingOrderStockUpQueryDTO
    {
        public string LOCATION_UDF1 { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
