using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasOrderDetailEditDTO
    {
        public string EA_UOM_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public decimal? OMS_LINE_ID { get; set; }
        public string OMS_VAS_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string UOM_ID { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public decimal? VAS_QTY { get; set; }
        public string VOD_UDF1 { get; set; }
        public string WH_ID { get; set; }
    }
}
