/*
 * A per-SKU line whose prices and packing quantity are nullable decimals. Gross_Wgt is a plain
 * decimal, so an unset weight reads 0 rather than null, and nothing computes Total_Price from
 * Unit_Price.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomerAdded.Result
{
    public class SkuDetail
    {
        public string Barcode { get; set; }
        public string External_Order_Id { get; set; }
        public decimal Gross_Wgt { get; set; }
        public decimal? Packing_Qty { get; set; }
        public string Remark { get; set; }
        public string Sku_Name2 { get; set; }
        public string Sku_Udf1 { get; set; }
        public string So_Id { get; set; }
        public decimal? Total_Price { get; set; }
        public decimal? Unit_Price { get; set; }
    }
}
