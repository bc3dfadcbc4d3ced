/*
 * BeClose is 0, Cancel 1 and New 2, so the default is BeClose, not New.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocAppointmentDetailStatus
    {
        BeClose,
        Cancel,
        New,
    }
}
