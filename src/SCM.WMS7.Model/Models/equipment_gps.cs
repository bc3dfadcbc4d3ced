/*
 * Maps equipment_gps rows to objects through EF Core, keyed by GUID; all six columns are strings
 * and stay null until set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table equipment_gps: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("equipment_gps")]
    public partial class equipment_gps
    {
        public string GPS_GID { get; set; }
        public string GPS_ID { get; set; }
        public string GPS_NAME { get; set; }
        /// <summary>
        /// Primary key; as a string it gets no generated value by convention, so fill it before
        /// adding the row.
        /// </summary>
        public string GUID { get; set; }
        public string LEVEL_NAME { get; set; }
        public string STORAGE_LEVEL { get; set; }
    }
}
