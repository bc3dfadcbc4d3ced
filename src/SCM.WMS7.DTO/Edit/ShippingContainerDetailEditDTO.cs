using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingContainerDetailEditDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_FROM_CONTAINER_ID { get; set; }
        public string SHIPPING_FROM_CONTAINER_TYPE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOT { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_ID { get; set; }
        public decimal? REVIEW_QTY { get; set; }
        public string SCONTAINER_DUDF1 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
