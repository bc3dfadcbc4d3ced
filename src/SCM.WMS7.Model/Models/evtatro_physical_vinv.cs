/*
 * Maps evtatro_physical_vinv as a keyless EF Core type, so change tracking ignores it, Find does
 * not apply and it is never saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table evtatro_physical_vinv: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("evtatro_physical_vinv")]
    public partial class evtatro_physical_vinv
    {
        /// <summary>
        /// Nullable while INV_QTY is not, so code that mixes the two handles null on this side
        /// only.
        /// </summary>
        public decimal? AVAILABLEQTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// Carries PACK_NAME and UOM_NAME next to their IDs, which evtatro_engineer_vinv does not.
        /// </summary>
        public string PACK_NAME { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_CLASS_NAME { get; set; }
        public string SKU_CLASS_NAME2 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
    }
}
