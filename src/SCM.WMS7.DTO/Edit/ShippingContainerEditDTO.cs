using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingContainerEditDTO
    {
        public string CONTAINER_BINDING_TYPE { get; set; }
        public string CONTAINER_CREATION_MODE { get; set; }
        public string CONTAINER_FLAG { get; set; }
        public decimal? CONTAINER_WGT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal? HEIGHT { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string IS_ORDER_LOAD { get; set; }
        public decimal? LENGTH { get; set; }
        public string LOAD_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public decimal? LOC_CONVERGE_STATUS { get; set; }
        public string LPN_NO { get; set; }
        public string PICK_MODE { get; set; }
        public string SCONTAINER_UDF1 { get; set; }
        public string SCONTAINER_UDF10 { get; set; }
        public string SCONTAINER_UDF13 { get; set; }
        public string SCONTAINER_UDF16 { get; set; }
        public string SCONTAINER_UDF17 { get; set; }
        public string SCONTAINER_UDF18 { get; set; }
        public string SCONTAINER_UDF19 { get; set; }
        public string SCONTAINER_UDF2 { get; set; }
        public string SCONTAINER_UDF20 { get; set; }
        public string SCONTAINER_UDF3 { get; set; }
        public string SCONTAINER_UDF4 { get; set; }
        public string SCONTAINER_UDF5 { get; set; }
        public string SCONTAINER_UDF6 { get; set; }
        public string SCONTAINER_UDF7 { get; set; }
        public string SCONTAINER_UDF8 { get; set; }
        public string SCONTAINER_UDF9 { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_CONTAINER_TYPE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public int? STATUS { get; set; }
        public string TASK_ID { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
