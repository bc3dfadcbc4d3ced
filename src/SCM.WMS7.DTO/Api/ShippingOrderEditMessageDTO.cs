namespace SCM.WMS7.DTO.Api
{
    public class ShippingOrderEditMessageDTO
    {
        public bool IS_SEND_OMS_MSG { get; set; }
    }
}
