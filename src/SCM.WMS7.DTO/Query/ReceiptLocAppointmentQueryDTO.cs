using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A receipt's location booking as ReceiptLocAppointmentService maps it onto receipt_loc_appointment: it carries that table's columns.</summary>
    public class ReceiptLocAppointmentQueryDTO
    {
        public string APPOINTMENT_MODE { get; set; }
        public decimal APPOINTMENT_QTY { get; set; }
        public string APPOINTMENT_TYPE { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string ZONE_ID { get; set; }
        public int STATUS { get; set; }
    }
}
