/*
 * Eleven id types numbered 0 to 10; TMSSHIP is 0, VALUE_0 is 9, and SHIPPING_ORDER 6 differs from
 * ShippingOrder 8.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum OutReviewOrderIdType
    {
        TMSSHIP,
        Num,
        Str,
        ContainerCode,
        OrderId,
        ToLpn,
        SHIPPING_ORDER,
        ReivewToSoriingCar,
        ShippingOrder,
        VALUE_0,
        出库单,
    }
}
