/*
 * SHIPPED is 0, INVALID 1, Value 2 and Delivering 3; SHIPPED is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingStatus
    {
        SHIPPED,
        INVALID,
        Value,
        Delivering,
    }
}
