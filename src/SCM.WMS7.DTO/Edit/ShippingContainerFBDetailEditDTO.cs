using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The shipping_container_fbdetail row as the UI edits and lists it (registered against shipping_container_fbdetail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ShippingContainerFBDetailEditDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string FB_NO { get; set; }
        public string ID { get; set; }
        public string LINE { get; set; }
        public decimal SCONTAINER_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
