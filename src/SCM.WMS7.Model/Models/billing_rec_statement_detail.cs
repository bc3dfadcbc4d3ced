/*
 * Maps billing_rec_statement_detail rows through EF Core, keyed by STATEMENT_ID with LINE_ID; each
 * line carries one RECEIVABLE_ID and its amounts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_rec_statement_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(STATEMENT_ID), nameof(LINE_ID))]
    [Table("billing_rec_statement_detail")]
    public partial class billing_rec_statement_detail
    {
        /// <summary>
        /// Unlike the payable statement detail, ACTUAL_RECEIPT_AMOUNT is required here, so a new
        /// line writes 0 when it is never set.
        /// </summary>
        public decimal ACTUAL_RECEIPT_AMOUNT { get; set; }
        public decimal CONTRACT_AMOUNT { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal ORIGINAL_AMOUNT { get; set; }
        public string O_BRSD_UDF1 { get; set; }
        public decimal RECEIVABLE_AMOUNT { get; set; }
        public string RECEIVABLE_ID { get; set; }
        public string STATEMENT_ID { get; set; }
        public decimal TAX_AMOUNT { get; set; }
    }
}
