/*
 * Maps pfep_production_line rows keyed by PRODUCTION_LINE_ID alone, so there is at most one row
 * per line id, each carrying one SKU, a storage location and a consume station.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pfep_production_line: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRODUCTION_LINE_ID))]
    [Table("pfep_production_line")]
    public partial class pfep_production_line
    {
        public string MATERIAL_CONSUME_STATION { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string SKU_GID { get; set; }
        public string SKU_ID { get; set; }
        public string STORAGE_LOC { get; set; }
    }
}
