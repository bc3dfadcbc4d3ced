/*
 * Maps user_lisense_detail rows for EF Core, keyed by GUID. Each row ties a USER_ID and a WH_ID to
 * a TASK_ASSIGN_RULE_ID line and sequence, with an optional completion date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table user_lisense_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("user_lisense_detail")]
    public partial class user_lisense_detail
    {
        public DateTime? EXECUTE_COMPLETE_DATE { get; set; }
        public string GUID { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public decimal? TASK_ASSIGN_RULE_LINE_ID { get; set; }
        /// <summary>
        /// Nullable, as is TASK_ASSIGN_RULE_LINE_ID, so neither is guaranteed.
        /// </summary>
        public decimal? TASK_ASSIGN_SEQUENCE { get; set; }
        public string USER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
