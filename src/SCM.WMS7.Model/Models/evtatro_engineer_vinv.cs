/*
 * Maps evtatro_engineer_vinv through EF Core as a keyless type, so its rows can be queried but are
 * never tracked, SaveChanges never inserts, updates or deletes them, and DbSet.Find does not
 * apply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table evtatro_engineer_vinv: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("evtatro_engineer_vinv")]
    public partial class evtatro_engineer_vinv
    {
        /// <summary>
        /// Nullable, unlike INV_QTY, so a query result may carry null here, and sums or comparisons
        /// need a fallback such as treating null as 0.
        /// </summary>
        public decimal? AVAILABLEQTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// LOT_ATTR01 through LOT_ATTR15 are fifteen string columns; evtatro_physical_vinv carries
        /// only LOT_ATTR03 and LOT_ATTR04.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_CLASS_NAME { get; set; }
        public string SKU_CLASS_NAME2 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string UOM_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
