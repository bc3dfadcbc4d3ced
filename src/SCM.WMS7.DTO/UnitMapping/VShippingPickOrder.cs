namespace SCM.WMS7.DTO.UnitMapping
{
    public class VShippingPickOrder
    {
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
