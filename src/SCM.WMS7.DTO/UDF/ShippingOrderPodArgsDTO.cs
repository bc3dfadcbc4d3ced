namespace SCM.WMS7.DTO.UDF
{
    public class ShippingOrderPodArgsDTO
    {
    }
}
