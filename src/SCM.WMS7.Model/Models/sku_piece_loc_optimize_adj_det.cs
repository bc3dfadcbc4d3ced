/*
 * Maps the SKUs listed under an optimize adjustment, keyed by GUID and holding both OWNER_ID and
 * SKU_OWNER_ID. LINE_ID is a required decimal, and nothing in the key stops two rows of one
 * adjustment from sharing a LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_piece_loc_optimize_adj_det: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sku_piece_loc_optimize_adj_det")]
    public partial class sku_piece_loc_optimize_adj_det
    {
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
    }
}
