/*
 * Maps the keyless view v_maintenance_tracking_return_list for EF Core. Rows are read without
 * identity resolution, so duplicate rows stay separate objects and are never change-tracked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_maintenance_tracking_return_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_maintenance_tracking_return_list")]
    public partial class v_maintenance_tracking_return_list
    {
        public string GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// Both quantities are decimal?, so a lifted subtraction such as RECEIVED_QTY 5 minus a
        /// null WRITE_OFF_QTY gives null, not 5.
        /// </summary>
        public decimal? RECEIVED_QTY { get; set; }
        public string WRITE_OFF_NUM { get; set; }
        public decimal? WRITE_OFF_QTY { get; set; }
    }
}
