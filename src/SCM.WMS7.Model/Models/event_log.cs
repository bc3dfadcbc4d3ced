/*
 * Maps event_log rows through EF Core, keyed by EVENT_GID rather than by a GUID column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table event_log: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(EVENT_GID))]
    [Table("event_log")]
    public partial class event_log
    {
        public string CREATED_BY { get; set; }
        /// <summary>
        /// Null until set; a row added without it stores null.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string EVENT_CODE { get; set; }
        public string EVENT_GID { get; set; }
        /// <summary>
        /// EF Core quotes column names in the SQL it generates, so this keyword-named column still
        /// maps.
        /// </summary>
        public string GROUP { get; set; }
        public string MERCY_GID { get; set; }
        public string MERCY_ID { get; set; }
        public string SERIALIZESTRING { get; set; }
        public string SYSID { get; set; }
        public string TT_ID { get; set; }
    }
}
