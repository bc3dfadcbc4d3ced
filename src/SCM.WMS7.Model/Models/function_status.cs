/*
 * Maps function_status rows through EF Core, one row per FUNCTION_ID, with lock and release
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table function_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(FUNCTION_ID))]
    [Table("function_status")]
    public partial class function_status
    {
        public string DATA_ID_LIST { get; set; }
        /// <summary>
        /// Non-nullable int, so a new row saves 0 unless set.
        /// </summary>
        public int EXPIRE_SECOND { get; set; }
        public string FUNCTION_ID { get; set; }
        public string FUNCTION_NAME { get; set; }
        /// <summary>
        /// String flag compared as text; LOCKED_DATE and RELEASED_DATE stay null until set.
        /// </summary>
        public string IS_LOCKED { get; set; }
        public string LOCKED_BY { get; set; }
        public DateTime? LOCKED_DATE { get; set; }
        public string RELEASED_BY { get; set; }
        public DateTime? RELEASED_DATE { get; set; }
    }
}
