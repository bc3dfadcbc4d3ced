namespace SCM.WMS7.DTO.Api.ShippingOrder.Shippings.Detials
{
    public class MaterialDTO
    {
    }
}
