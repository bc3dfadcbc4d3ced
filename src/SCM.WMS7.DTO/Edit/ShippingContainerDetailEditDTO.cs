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
    }
}
