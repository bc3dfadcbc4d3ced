/*
 * Carries one imported shipping line: external order and line ids, SKU, unit and order quantity,
 * with the numbers nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Import.CFB
{
    public class ShippingDetailsImportDTO
    {
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string UOM_ID { get; set; }
    }
}
