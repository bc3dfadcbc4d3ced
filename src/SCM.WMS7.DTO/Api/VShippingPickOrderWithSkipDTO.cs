namespace SCM.WMS7.DTO.Api
{
    /// <summary>A row of v_shipping_pick_order (ShippingPickService.GetGroupSku maps the view's rows onto it and sorts by SHIPPING_ORDER_ID, SKU_ID).</summary>
    public class VShippingPickOrderWithSkipDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public bool IsCompleted { get; set; }
        public decimal ALLOCATED_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public decimal SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal SOWING_QTY { get; set; }
    }
}
