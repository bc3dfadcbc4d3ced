namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Appointment status codes of a purchase contract (purchase_contract.APPOINTMENT_STATUS, an int), numbered like the other *Status classes.</summary>
    public static class SydalioAppointmentStatus
    {
        public const int New = 10;
        public const int PartAppointment = 20;
        public const int Appointment = 30;
    }
}
