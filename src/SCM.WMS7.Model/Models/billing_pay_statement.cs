/*
 * Maps billing_pay_statement rows keyed by STATEMENT_ID, and an attribute pairs it with
 * BillingPayStatementQueryDTO for mapping. The amounts sit side by side with no derived members.
 * CONTRACT_AMOUNT, PAYABLE_AMOUNT and the two totals are non-nullable. ACTUAL_PAYMENT_AMOUNT,
 * PAYMENTED_AMOUNT and UNPAYMENTED_AMOUNT are nullable, and nothing here keeps them in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_pay_statement: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(STATEMENT_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.BillingPayStatementQueryDTO))]
    [Table("billing_pay_statement")]
    public partial class billing_pay_statement
    {
        public decimal? ACTUAL_PAYMENT_AMOUNT { get; set; }
        public string BILLING_OBJECT_ID { get; set; }
        public string BILLING_OBJECT_NAME { get; set; }
        public decimal CONTRACT_AMOUNT { get; set; }
        public string CONTRACT_TYPE { get; set; }
        public string INVOICE_NO { get; set; }
        public string INVOICE_TITLE { get; set; }
        public string O_BPS_UDF1 { get; set; }
        public string O_BPS_UDF11 { get; set; }
        public string O_BPS_UDF12 { get; set; }
        public string O_BPS_UDF13 { get; set; }
        public string O_BPS_UDF14 { get; set; }
        public string O_BPS_UDF15 { get; set; }
        public string O_BPS_UDF16 { get; set; }
        public string O_BPS_UDF2 { get; set; }
        public string O_BPS_UDF3 { get; set; }
        public string O_BPS_UDF4 { get; set; }
        public string O_BPS_UDF5 { get; set; }
        public string O_BPS_UDF6 { get; set; }
        public string O_BPS_UDF7 { get; set; }
        /// <summary>
        /// The only numeric column among the O_BPS_UDF fields; the rest are strings.
        /// </summary>
        public decimal? O_BPS_UDF8 { get; set; }
        public string O_BPS_UDF9 { get; set; }
        public decimal PAYABLE_AMOUNT { get; set; }
        public string PAYABLE_STATUS { get; set; }
        /// <summary>
        /// Stored, not computed. With PAYABLE_AMOUNT 100 and PAYMENTED_AMOUNT 40,
        /// UNPAYMENTED_AMOUNT holds whatever was last saved, not 60, unless the caller writes it.
        /// </summary>
        public decimal? PAYMENTED_AMOUNT { get; set; }
        public string PAYMENT_MODE { get; set; }
        public string STATEMENT_BY { get; set; }
        public DateTime? STATEMENT_DATE { get; set; }
        public string STATEMENT_ID { get; set; }
        /// <summary>
        /// An int and non-nullable, so a new statement starts at 0 unless set.
        /// </summary>
        public int STATEMENT_STATUS { get; set; }
        public decimal TOTAL_ORIGINAL_AMOUNT { get; set; }
        public decimal TOTAL_TAX_AMOUNT { get; set; }
        public decimal? UNPAYMENTED_AMOUNT { get; set; }
        public string WH_ID { get; set; }
    }
}
