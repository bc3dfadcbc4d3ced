namespace SCM.WMS7.Service.Outbound
{
    public class ShippingPackingServiceNew
    {
    }
}
