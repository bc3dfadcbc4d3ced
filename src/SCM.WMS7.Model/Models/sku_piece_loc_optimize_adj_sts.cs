/*
 * Maps the status history rows of an optimize adjustment keyed by GUID, holding begin and end
 * times and a STATUS code with its name. SEQ_NO is nullable here, unlike in
 * sku_outbound_analysis_status, so any sort on it must decide where nulls go.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_piece_loc_optimize_adj_sts: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sku_piece_loc_optimize_adj_sts")]
    public partial class sku_piece_loc_optimize_adj_sts
    {
        public string EXECUTE_BY { get; set; }
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public string GUID { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
    }
}
