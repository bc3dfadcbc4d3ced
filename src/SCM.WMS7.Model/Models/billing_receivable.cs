/*
 * Maps billing_receivable header rows through EF Core, keyed by RECEIVABLE_ID, and carries a
 * mapping attribute naming BillingReceivableQueryDTO. A header links to its contract, owner,
 * customer and billing entity, and to a statement through STATEMENT_ID, STATEMENT_BY and
 * STATEMENT_DATE. Detail lines in billing_receivable_detail share RECEIVABLE_ID, but no navigation
 * property joins them, so the lines must be queried by that ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_receivable: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIVABLE_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.BillingReceivableQueryDTO))]
    [Table("billing_receivable")]
    public partial class billing_receivable
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string BILLING_ENTITY_ID { get; set; }
        public string BILLING_EXTERN_ORDER_ID { get; set; }
        public string BILLING_ORDER_ID { get; set; }
        public string BILLING_PARTY { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CONTRACT_NAME { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string INVOICE_NO { get; set; }
        public string INVOICE_TYPE { get; set; }
        public string IS_EDI_SYNC_OMS { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PAYABLE_CHARGE and RECEIVABLE_CHARGE are both required, and the row also has a
        /// PAYABLE_ID column, so a receivable can hold a link to a payable.
        /// </summary>
        public decimal PAYABLE_CHARGE { get; set; }
        public string PAYABLE_ID { get; set; }
        public string PAYMENT_MODE { get; set; }
        public decimal RECEIVABLE_CHARGE { get; set; }
        public DateTime? RECEIVABLE_DATE { get; set; }
        public string RECEIVABLE_ID { get; set; }
        public string RECEIVABLE_REMARK { get; set; }
        public string RECEIVABLE_UDF1 { get; set; }
        public string RECEIVABLE_UDF10 { get; set; }
        public string RECEIVABLE_UDF2 { get; set; }
        public string RECEIVABLE_UDF3 { get; set; }
        /// <summary>
        /// The UDF columns have no RECEIVABLE_UDF4 or RECEIVABLE_UDF8; only the numbers listed here
        /// map to columns.
        /// </summary>
        public string RECEIVABLE_UDF5 { get; set; }
        public string RECEIVABLE_UDF6 { get; set; }
        public string RECEIVABLE_UDF7 { get; set; }
        public string RECEIVABLE_UDF9 { get; set; }
        public string STATEMENT_BY { get; set; }
        public DateTime? STATEMENT_DATE { get; set; }
        public string STATEMENT_ID { get; set; }
        public decimal STATUS { get; set; }
        public decimal TAX_CHARGE { get; set; }
        public decimal TOTAL_BILLING_QTY { get; set; }
        /// <summary>
        /// TOTAL_CONTRACT_CHARGE is nullable here but required in billing_payable, so code shared
        /// by the two must handle null.
        /// </summary>
        public decimal? TOTAL_CONTRACT_CHARGE { get; set; }
        public decimal TOTAL_ORIGINAL_BILLING_QTY { get; set; }
        public decimal? TOTAL_ORIGINAL_CHARGE { get; set; }
        public decimal? TOTAL_RECEIVABLE_CHARGE { get; set; }
        public decimal? TOTAL_TAX_CHARGE { get; set; }
        public string TRANSACTION_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
