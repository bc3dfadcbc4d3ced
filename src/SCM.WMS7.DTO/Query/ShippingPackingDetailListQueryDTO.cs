using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPackingDetailListQueryDTO
    {
        public string CARTON_NO { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACKING_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
