/*
 * Maps receipt_loc_appointment rows keyed by GUID, each tying a receipt to a location or zone with
 * an appointment mode, a quantity and an int status that start at 0 unless set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_loc_appointment: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("receipt_loc_appointment")]
    public partial class receipt_loc_appointment
    {
        public string APPOINTMENT_MODE { get; set; }
        public decimal APPOINTMENT_QTY { get; set; }
        /// <summary>
        /// The key is a string that EF Core does not generate, so it must be set before the row is
        /// added.
        /// </summary>
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string RECEIPT_ID { get; set; }
        public int STATUS { get; set; }
        public string ZONE_ID { get; set; }
    }
}
