/*
 * Maps the labour_task_detail table, one row per labour task keyed by the int LABOUR_TASK_NO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table labour_task_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LABOUR_TASK_NO))]
    [Table("labour_task_detail")]
    public partial class labour_task_detail
    {
        public string CREATED_BY { get; set; }
        /// <summary>
        /// Non-nullable: inserts 0 unless set, and nothing in this class derives it from the start
        /// and end dates.
        /// </summary>
        public decimal LABOUR_DURATION { get; set; }
        public DateTime? LABOUR_END_DATE { get; set; }
        public DateTime? LABOUR_START_DATE { get; set; }
        public int LABOUR_STATUS_SC { get; set; }
        /// <summary>
        /// The database assigns LABOUR_TASK_NO on insert. Leave it 0 when adding a row, and EF Core
        /// fills in the generated number after SaveChanges.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int LABOUR_TASK_NO { get; set; }
        public string LABOUR_TYPE_SC { get; set; }
        public string LABOUR_USER_ID { get; set; }
        public string LABOUR_USER_NAME { get; set; }
        public string UPDATED_BY { get; set; }
    }
}
