/*
 * Binds the inv_loc_middle table to objects through EF Core, keyed by the string ID, which the
 * caller must set before adding a row; the partial class holds no logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_loc_middle: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("inv_loc_middle")]
    public partial class inv_loc_middle
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string ID { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOC { get; set; }
        public string LPN_PROPORTION { get; set; }
        public decimal? LPN_QTY { get; set; }
        /// <summary>
        /// The one non-nullable quantity here: a new object writes 0 unless set, while INV_QTY and
        /// LPN_QTY may stay null.
        /// </summary>
        public decimal OCCUPIED_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string YEAR_MONTH_DAY { get; set; }
    }
}
