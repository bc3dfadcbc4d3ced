/*
 * SKU settings with nullable minimum order and safe quantities, a status, and a supply type with
 * its name.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SaleForecastSkuQueryDTO
    {
        public decimal? MinOrderQty { get; set; }
        public decimal? SafeInvQty { get; set; }
        public string SkuID { get; set; }
        public string SkuStatus { get; set; }
        public string SupplyType { get; set; }
        public string SupplyTypeName { get; set; }
    }
}
