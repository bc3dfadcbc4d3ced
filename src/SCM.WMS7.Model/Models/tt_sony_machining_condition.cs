/*
 * Maps rows of this table for EF Core, keyed by GUID. Each row pairs a MAINTENANCE_TYPE with a
 * MAINTENANCE_VALUE and records who created it and who last updated it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_sony_machining_condition: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tt_sony_machining_condition")]
    public partial class tt_sony_machining_condition
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// IS_ACTIVE and RECEIVING_FROZEN are strings, so filters on them compare text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string MAINTENANCE_TYPE { get; set; }
        public string MAINTENANCE_VALUE { get; set; }
        public string RECEIVING_FROZEN { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
