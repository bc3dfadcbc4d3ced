namespace SCM.WMS7.DTO.Api.PRIRORIO
{
    public class ShippingOrderDetail
    {
    }
}
