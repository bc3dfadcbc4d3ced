namespace SCM.WMS7.DTO.Customization
{
    public class PriraTixShippingDetail : global::SCM.WMS7.DTO.Edit.ShippingOrderDetailEditDTO
    {
    }
}
