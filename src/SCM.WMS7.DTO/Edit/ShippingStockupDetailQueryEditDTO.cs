/*
 * Carries stock-up query filters: location usage, owner, SKU, SKU property, receipt status and a
 * nullable produce date. PRODUCT_DATE_BACK_DAY is an int that reads 0 when not given.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingStockupDetailQueryEditDTO
    {
        public string LOC_USAGE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public int PRODUCT_DATE_BACK_DAY { get; set; }
        public string RECEIPT_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
