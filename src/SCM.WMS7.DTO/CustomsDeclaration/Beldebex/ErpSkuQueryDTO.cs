/*
 * Holds one ERP SKU query row: identifier, name, GUID, conversion quantity, produce date, SKU
 * property and two B_UDF fields.
 */
using System;
namespace SCM.WMS7.DTO.CustomsDeclaration.Beldebex
{
    public class ErpSkuQueryDTO
    {
        public string B_UDF1 { get; set; }
        public string B_UDF2 { get; set; }
        public decimal? CONVERT_QTY { get; set; }
        public string ERP_SKU_ID { get; set; }
        public string ERP_SKU_NAME { get; set; }
        public string GUID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
