/*
 * Maps constraints_detail rows keyed by CONSTRAINT_ID then LINE_ID, so one CONSTRAINT_ID can hold
 * many rows told apart by LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table constraints_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CONSTRAINT_ID), nameof(LINE_ID))]
    [Table("constraints_detail")]
    public partial class constraints_detail
    {
        public string CONDITIONS { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string FIELD_TABLE { get; set; }
        /// <summary>
        /// GROUP is an SQL keyword; EF Core delimits the identifier in the SQL it generates.
        /// </summary>
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string TABLE_FIELD { get; set; }
        public string TABLE_FIELD_NAME { get; set; }
        public string TABLE_NAME_SC { get; set; }
        /// <summary>
        /// Stored as text whatever the type of the field it is compared with.
        /// </summary>
        public string VALUE { get; set; }
    }
}
