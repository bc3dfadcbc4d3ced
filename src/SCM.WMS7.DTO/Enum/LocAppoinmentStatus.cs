namespace SCM.WMS7.DTO.Enum
{
    public enum LocAppoinmentStatus
    {
        NewAppointment,
        None,
        未预约,
    }
}
