namespace SCM.WMS7.Service.Common.ShippingOrder
{
    public class ShippingOrderAppService
    {
    }
}
