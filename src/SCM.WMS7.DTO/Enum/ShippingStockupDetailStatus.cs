/*
 * 备货中 is 0 and the default; 待发运 is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingStockupDetailStatus
    {
        备货中,
        待发运,
    }
}
