/*
 * Reads rows of tt_valvatra_emergency_lack_material through Entity Framework Core as a keyless
 * type, so EF Core can query them but never tracks them or saves changes to them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_valvatra_emergency_lack_material: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tt_valvatra_emergency_lack_material")]
    public partial class tt_valvatra_emergency_lack_material
    {
        public string LOT_ATTR03 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
