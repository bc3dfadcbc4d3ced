using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingContainerQueryDTO
    {
        public string CONTAINER_BINDING_TYPE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public List<ShippingContainerDetailQueryDTO> Details { get; set; }
        public int? MIXED_CASE_QTY { get; set; }
        public string SCONTAINER_UDF1 { get; set; }
        public string SCONTAINER_UDF2 { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public int? STATUS { get; set; }
        public string STATUS_DESC { get; set; }
        public decimal? TOTAL_QTY { get; set; }
        public int? WHOLE_CASE_QTY { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string SHIPPING_CONTAINER_TYPE { get; set; }
        public string SHIPPING_CONTAINER_TYPE_DESC { get; set; }
        public decimal? TOTAL_PICKED_CASE_QTY { get; set; }
        public string CUSTOMER_NAME { get; set; }
    }
}
