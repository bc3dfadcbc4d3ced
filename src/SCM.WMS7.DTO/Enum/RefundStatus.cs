/*
 * Faile is 0, Doing 1 and Success 2; PayStatus gives Success 1 instead.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum RefundStatus
    {
        Faile,
        Doing,
        Success,
    }
}
