namespace SCM.WMS7.DTO.Record
{
    public class ShippingOrderPickComplexDTO
    {
    }
}
