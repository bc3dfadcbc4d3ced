/*
 * Maps tt_brinezo_qc_item_result rows for EF Core under the int key ID. The inspection limits,
 * methods and standard are all stored as strings, so these columns hold text rather than numbers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_brinezo_qc_item_result: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("tt_brinezo_qc_item_result")]
    public partial class tt_brinezo_qc_item_result
    {
        /// <summary>
        /// A single int key, which EF Core by convention treats as generated on add;
        /// tt_brinezo_qc_simple_result marks its key this way explicitly.
        /// </summary>
        public int ID { get; set; }
        public string INSPECTION_LOWER_LIMIT { get; set; }
        public string INSPECTION_LOWER_METHOD { get; set; }
        public string INSPECTION_STANDARD { get; set; }
        public string INSPECTION_UPPER_LIMIT { get; set; }
        public string INSPECTION_UPPER_METHOD { get; set; }
        public string IQC { get; set; }
        public decimal LINE_ID { get; set; }
        public string QC_ID { get; set; }
        public string QC_OPTION_ID { get; set; }
        public string QIR_UDF1 { get; set; }
        public string QIR_UDF5 { get; set; }
        public string SKU_QC_ITEM_ID_RESULT { get; set; }
        public string UPDATE_BY { get; set; }
        public DateTime? UPDATE_DATE { get; set; }
    }
}
