/*
 * Holds one dock appointment row as flat properties: planned and actual arrival, dock and
 * equipment, the appointment's status, remark and ten user-defined fields, driver and vendor
 * contact, and audit fields. Dates are nullable, so an unset date stays null, while
 * APPOINTMENT_QTY and LINE_ID are plain decimals that read as 0 when absent.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A receipt's dock appointment filled from receipt_appointment_detail (ReceiptService: GetQueryModeList and Map from it): it carries that table's columns.</summary>
    public class ReceiptAppointmentDetailQueryDTO
    {
        /// <summary>
        /// Actual values sit beside the planned APPOINTMENT_ and DOCK_ fields, so a planned slot
        /// and what happened can be compared on one row.
        /// </summary>
        public DateTime? ACTUAL_ARRIVAL_DATE { get; set; }
        public string ACTUAL_DOCK_ID { get; set; }
        public string ACTUAL_DOCK_NAME { get; set; }
        public string ACTUAL_EQUIPMENT_GID { get; set; }
        public string ACTUAL_EQUIPMENT_ID { get; set; }
        public DateTime? ACTUAL_ORDE_DATE { get; set; }
        public DateTime? APPOINTMENT_DATE { get; set; }
        public string APPOINTMENT_EQUIPMENT_GID { get; set; }
        public string APPOINTMENT_EQUIPMENT_ID { get; set; }
        public string APPOINTMENT_FROM { get; set; }
        public string APPOINTMENT_ID { get; set; }
        public decimal APPOINTMENT_QTY { get; set; }
        public string APPOINTMENT_REMARK { get; set; }
        public string APPOINTMENT_STATUS { get; set; }
        public string APPOINTMENT_STATUS_CODE { get; set; }
        /// <summary>
        /// The user-defined fields are declared as UDF1, UDF10, UDF2 and so on, in text order
        /// rather than numeric order.
        /// </summary>
        public string APPOINTMENT_UDF1 { get; set; }
        public string APPOINTMENT_UDF10 { get; set; }
        public string APPOINTMENT_UDF2 { get; set; }
        public string APPOINTMENT_UDF3 { get; set; }
        public string APPOINTMENT_UDF4 { get; set; }
        public string APPOINTMENT_UDF5 { get; set; }
        public string APPOINTMENT_UDF6 { get; set; }
        public string APPOINTMENT_UDF7 { get; set; }
        public string APPOINTMENT_UDF8 { get; set; }
        public string APPOINTMENT_UDF9 { get; set; }
        public string DOCK_ID { get; set; }
        public string DOCK_NAME { get; set; }
        public string DRIVER_NAME { get; set; }
        public string DRIVER_TEL { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string TIME_FRAME { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// Messageuisource uses mixed case, unlike the other upper-case members, so any name-based
        /// lookup sees it spelled exactly this way.
        /// </summary>
        public string Messageuisource { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EQUIPMENT_GID { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
