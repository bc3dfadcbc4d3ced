namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// A receipt's location booking (receipt.LOC_APPOINMENT_STATUS_SC, an int column whose default is 0). The code stores
    /// 未预约 on a new receipt (InboundInfoService.28), NewAppointment when locations are booked and None when the booking
    /// is cancelled (ReceiptLocAppointmentService.2), and tests for NewAppointment before a cancel; no stored code is shown,
    /// so each takes its own: no booking is the column's default, a new receipt's state is New's 10 and a booking 20.
    /// </summary>
    public enum LocAppoinmentStatus
    {
        NewAppointment = 20,
        None = 0,
        未预约 = 10,
    }
}
