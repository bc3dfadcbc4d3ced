/*
 * Maps arrangement pick rows to inv_arrange_pick_detail, keyed by a string GUID, where each of
 * CASE_ID, KEY_LOT, LOC, LOT, LPN_ID, OWNER_ID, SKU_ID, SKU_NAME and SKU_OWNER_ID has a TO_ column
 * that holds its target value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_arrange_pick_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("inv_arrange_pick_detail")]
    public partial class inv_arrange_pick_detail
    {
        public string ARRANGE_ID { get; set; }
        /// <summary>
        /// Non-nullable int, so a new row holds 0 until set; AVAILABLE_QTY is the only nullable
        /// numeric column in the table.
        /// </summary>
        public int ARRANGE_STATUS { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        /// <summary>
        /// Must be assigned before insert, because EF Core generates no values for string keys by
        /// convention.
        /// </summary>
        public string GUID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_SKU_ID { get; set; }
        public string TO_SKU_NAME { get; set; }
        public string TO_SKU_OWNER_ID { get; set; }
    }
}
