/*
 * Maps tt_brinezo_qc_simple_result rows for EF Core. Each row stores one simple result text
 * against an int QC_ITEM_RESULT_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_brinezo_qc_simple_result: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("tt_brinezo_qc_simple_result")]
    public partial class tt_brinezo_qc_simple_result
    {
        public string CREATE_BY { get; set; }
        public DateTime? CREATE_DATE { get; set; }
        /// <summary>
        /// An identity column: EF Core leaves ID out of the insert and, after SaveChanges, reads
        /// the database-generated value back into the entity.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }
        public int QC_ITEM_RESULT_ID { get; set; }
        public string QC_ITEM_SIMPLE_RESULT { get; set; }
    }
}
