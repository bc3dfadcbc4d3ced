/*
 * Twenty-one statuses numbered 0 to 20: AVAILABLE 0 versus Available 13, Hold 5 versus HOLD 15;
 * case-sensitive parsing keeps each pair apart.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocationStatus
    {
        AVAILABLE,
        BeReserved,
        Usable,
        Empty,
        Locked,
        Hold,
        OK,
        InUse,
        Unavaliable,
        OCCUPIED,
        Normal,
        Active,
        LocationStatus_UnLocked,
        Available,
        Disable,
        HOLD,
        Maintain,
        Appointment,
        在用,
        空,
        Closed,
    }
}
