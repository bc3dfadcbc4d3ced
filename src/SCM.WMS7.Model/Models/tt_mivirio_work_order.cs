/*
 * Maps tt_mivirio_work_order as a keyless EF Core type, so it is read through queries only and
 * SaveChanges will not write it. Each row is one work order shift with its assignment details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_mivirio_work_order: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tt_mivirio_work_order")]
    public partial class tt_mivirio_work_order
    {
        public string ASSIGNMENT_CONTENT { get; set; }
        public string ASSIGNMENT_GROUP { get; set; }
        public string ASSIGNMENT_LOCATION { get; set; }
        public string ASSIGNMENT_MACHINE { get; set; }
        public string ASSIGNMENT_TEAM { get; set; }
        /// <summary>
        /// An int flag, not a string flag like IS_ACTIVE elsewhere, so filters on it compare
        /// numbers.
        /// </summary>
        public int IS_STATISTICS { get; set; }
        public string LABOR_COMPANY { get; set; }
        public decimal PEOPLES { get; set; }
        public string REMARK { get; set; }
        public DateTime? SHIFT_DATE { get; set; }
        public string SHIFT_MAN { get; set; }
        public string SHIFT_TYPE { get; set; }
        public string WORK_ORDER_NO { get; set; }
    }
}
