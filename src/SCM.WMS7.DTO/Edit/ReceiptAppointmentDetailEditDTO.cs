using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptAppointmentDetailEditDTO
    {
        public string ACTUAL_DOCK_ID { get; set; }
        public string ACTUAL_DOCK_NAME { get; set; }
        public string APPOINTMENT_ID { get; set; }
        public string APPOINTMENT_STATUS { get; set; }
        public string APPOINTMENT_STATUS_CODE { get; set; }
        public string INBOUND_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public bool RefreshLocAppoinmentStatus { get; set; }
    }
}
