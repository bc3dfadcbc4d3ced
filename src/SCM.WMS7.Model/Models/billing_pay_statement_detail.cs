/*
 * Maps billing_pay_statement_detail rows to objects through EF Core, keyed by STATEMENT_ID with
 * LINE_ID, so one statement holds many lines, each carrying a PAYABLE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_pay_statement_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(STATEMENT_ID), nameof(LINE_ID))]
    [Table("billing_pay_statement_detail")]
    public partial class billing_pay_statement_detail
    {
        public decimal? ACTUAL_PAYMENT_AMOUNT { get; set; }
        public decimal CONTRACT_AMOUNT { get; set; }
        /// <summary>
        /// EF Core generates no value for a composite key member, so the caller must number lines
        /// uniquely within a statement.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal ORIGINAL_AMOUNT { get; set; }
        public string O_BPSD_UDF1 { get; set; }
        public decimal PAYABLE_AMOUNT { get; set; }
        public string PAYABLE_ID { get; set; }
        public string STATEMENT_ID { get; set; }
        public decimal TAX_AMOUNT { get; set; }
    }
}
