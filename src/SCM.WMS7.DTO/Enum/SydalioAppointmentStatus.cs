namespace SCM.WMS7.DTO.Enum
{
    public enum SydalioAppointmentStatus
    {
        PartAppointment,
        New,
        Appointment,
    }
}
