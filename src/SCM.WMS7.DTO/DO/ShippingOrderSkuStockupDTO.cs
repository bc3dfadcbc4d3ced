namespace SCM.WMS7.DTO.DO
{
    public class ShippingOrderSkuStockupDTO
    {
    }
}
