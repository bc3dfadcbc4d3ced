/*
 * Has one member, 已发布, with value 0, so a default instance equals it.
 */
namespace SCM.WMS7.DTO.App.Query
{
    public enum EnumShippingOrderStatus
    {
        已发布,
    }
}
