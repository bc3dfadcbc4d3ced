/*
 * Zone is 0 and the default; Location is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocAppointmentMode
    {
        Zone,
        Location,
    }
}
