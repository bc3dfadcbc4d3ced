/*
 * Maps production_line rows keyed by PRODUCTION_LINE_ID, giving a line's name, production and
 * completion locations and an active flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table production_line: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRODUCTION_LINE_ID))]
    [Table("production_line")]
    public partial class production_line
    {
        public string COMPLETE_LOC { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string PRODUCTION_LINE_NAME { get; set; }
        public string PRODUCTION_LOC { get; set; }
        /// <summary>
        /// A plain string column. No navigation on this class links it to another entity.
        /// </summary>
        public string PRODUCTION_SHIFT_UDF2 { get; set; }
    }
}
