namespace SCM.WMS7.DTO.UnitMapping
{
    /// <summary>Names the order-id field of the v_shipping_pick_order searches (nameof in ShippingPickService.GetGroupSku); nothing maps or fills it.</summary>
    public class VShippingPickOrder
    {
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
