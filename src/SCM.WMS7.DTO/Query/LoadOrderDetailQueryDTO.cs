using System;
namespace SCM.WMS7.DTO.Query
{
    public class LoadOrderDetailQueryDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOAD_ID { get; set; }
        public string LOAD_ORDER_ID { get; set; }
        public decimal LOAD_QTY { get; set; }
        public string LOAD_STATUS { get; set; }
        public string LOD_UDF1 { get; set; }
        public string LOD_UDF2 { get; set; }
        public string LOD_UDF3 { get; set; }
        public string LOD_UDF4 { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
