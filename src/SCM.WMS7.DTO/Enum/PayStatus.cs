/*
 * Faile is 0, Success 1 and Doing 2; RefundStatus numbers Doing and Success the other way round.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PayStatus
    {
        Faile,
        Success,
        Doing,
    }
}
