/*
 * There are six members, numbered 0 to 5 by position, and Delivery is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum BusinessOrderType
    {
        Delivery,
        SHIPPING_ORDER,
        Outbound,
        PickingOrder,
        入货,
        出货,
    }
}
