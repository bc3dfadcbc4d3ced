/*
 * Maps one row to an EF Core entity keyed by GUID, holding an arrangement's owner, SKU, location,
 * warehouse and lot attribute values, with a count, a quantity and a sequence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_arrange_whdetail: the warehouse lines of an arrangement (listed as InvArrangeWhDetailQueryDTO).</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("inv_arrange_whdetail")]
    public partial class Inv_arrange_whdetail
    {
        public string ARRANGE_ID { get; set; }
        /// <summary>
        /// AVAILABLE_COUNT is required and reads 0 when unset, whereas AVAILABLE_QTY may be null.
        /// </summary>
        public decimal AVAILABLE_COUNT { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        /// <summary>
        /// EF Core tracks entities by this key, so two new rows with the same GUID cannot both be
        /// added to one context.
        /// </summary>
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
