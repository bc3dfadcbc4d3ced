/*
 * Maps temp_redirected_pick_detail rows for EF Core, keyed by GUID. Each row pairs a FROM_PICK_ID
 * with a TO_PICK_ID for one SHIPPING_ORDER_ID, with an optional QTY.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table temp_redirected_pick_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("temp_redirected_pick_detail")]
    public partial class temp_redirected_pick_detail
    {
        public string FROM_PICK_ID { get; set; }
        public string GUID { get; set; }
        public string IS_BOM { get; set; }
        /// <summary>
        /// Nullable, so a row can exist with no quantity stored.
        /// </summary>
        public decimal? QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string TO_PICK_ID { get; set; }
    }
}
