/*
 * A one-member enum; DELIVERY is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ORDER_STATUS_SC
    {
        DELIVERY,
    }
}
