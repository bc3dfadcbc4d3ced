/*
 * Reads rows of the v_abc_analysis_detail view as keyless objects, which EF Core returns untracked
 * and never inserts or updates through SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_abc_analysis_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_abc_analysis_detail")]
    public partial class v_abc_analysis_detail
    {
        public string ABC_ANALYSIS_ID { get; set; }
        public decimal ABC_ANALYSIS_LEVEL { get; set; }
        /// <summary>
        /// Nullable, unlike ABC_ANALYSIS_LEVEL and SEQ_NO, so rows may lack it.
        /// </summary>
        public decimal? ORIGINAL_SKU_ABC { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}
