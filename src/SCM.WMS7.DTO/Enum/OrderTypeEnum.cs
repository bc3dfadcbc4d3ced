/*
 * A one-member enum; SHIPPING_ORDER is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OrderTypeEnum
    {
        SHIPPING_ORDER,
    }
}
