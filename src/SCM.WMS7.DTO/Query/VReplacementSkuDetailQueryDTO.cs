using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vreplacement_sku_detail row as the UI edits and lists it (registered against vreplacement_sku_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VReplacementSkuDetailQueryDTO
    {
        public decimal CORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        public string REPLACEMENT_TYPE { get; set; }
        public string RLINE_ID { get; set; }
        public string RORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
