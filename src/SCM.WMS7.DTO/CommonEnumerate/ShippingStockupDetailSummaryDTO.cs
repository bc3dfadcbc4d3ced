namespace SCM.WMS7.DTO.CommonEnumerate
{
    public class ShippingStockupDetailSummaryDTO
    {
    }
}
