/*
 * Five strategies numbered 0 to 4; PTS10 is 0 and Replenishment is 4.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PutawayStrategy
    {
        PTS10,
        PTS12,
        NoneStrategy,
        EmergencyPutaway,
        Replenishment,
    }
}
