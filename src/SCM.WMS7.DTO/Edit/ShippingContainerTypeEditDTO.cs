using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A container type form: ShippingContainerTypeService maps it onto the shipping_container_type it saves, so it carries the table's columns.</summary>
    public class ShippingContainerTypeEditDTO
    {
        public string CONTAINER_DESCRIPTION { get; set; }
        public string CONTAINER_SYS_CODE { get; set; }
        public int ID { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
