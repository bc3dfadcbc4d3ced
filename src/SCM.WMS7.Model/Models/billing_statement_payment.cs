/*
 * Maps billing_statement_payment rows through EF Core, keyed by a caller-assigned GUID; each row
 * records one payment charge against a STATEMENT_ID, so a statement can have many.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_statement_payment: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("billing_statement_payment")]
    public partial class billing_statement_payment
    {
        public string BILLING_OBJECT_ID { get; set; }
        public string BILLING_OBJECT_NAME { get; set; }
        public string GUID { get; set; }
        public string INVOICE_NO { get; set; }
        /// <summary>
        /// This is nullable, so a payment row may hold no amount.
        /// </summary>
        public decimal? PAYMENT_CHARGE { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
