/*
 * A one-member enum; SHIPPING_CONTAINER is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LogBizType
    {
        SHIPPING_CONTAINER,
    }
}
