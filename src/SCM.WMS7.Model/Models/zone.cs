/*
 * Maps one row of the zone table for Entity Framework Core, keyed by ZONE_ID alone. The row holds
 * the zone's name, its AREA_ID, an IS_ACTIVE flag string, three location columns and the columns
 * Z_UDF1 to Z_UDF5, all plain strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table zone: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ZONE_ID))]
    [Table("zone")]
    public partial class zone
    {
        public string AREA_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PICK_TO_LOC { get; set; }
        public string REMNANT_TS_LOC { get; set; }
        public string VIRTUAL_LOC { get; set; }
        public string ZONE_ID { get; set; }
        public string ZONE_NAME { get; set; }
        public string Z_UDF1 { get; set; }
        public string Z_UDF2 { get; set; }
        public string Z_UDF3 { get; set; }
        public string Z_UDF4 { get; set; }
        public string Z_UDF5 { get; set; }
    }
}
