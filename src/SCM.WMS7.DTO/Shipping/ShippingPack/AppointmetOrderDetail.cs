namespace SCM.WMS7.DTO.Shipping.ShippingPack
{
    public class AppointmetOrderDetail
    {
    }
}
