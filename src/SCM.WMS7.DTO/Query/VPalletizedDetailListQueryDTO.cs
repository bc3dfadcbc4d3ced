/*
 * Bundles a receipt line's ids and nullable quantities with nested SkuQueryDTO and SkuUdfQueryDTO
 * objects. These stay null until a caller assigns them, so readers must check SKU and SKU_UDF
 * before dereferencing them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VPalletizedDetailListQueryDTO
    {
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string RD_UDF9 { get; set; }
        public string RECEIPT_ID { get; set; }
        public SkuQueryDTO SKU { get; set; }
        public string SKU_ID { get; set; }
        public SkuUdfQueryDTO SKU_UDF { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
