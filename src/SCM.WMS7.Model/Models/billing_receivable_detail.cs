/*
 * Maps billing_receivable_detail lines through EF Core, keyed by RECEIVABLE_ID with LINE_ID.
 * Besides the priced amounts that payable lines also carry, each line records a billing table,
 * field and constraint value, plus currency, owner, customer and a CONFIRMED_CHARGE.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_receivable_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIVABLE_ID), nameof(LINE_ID))]
    [Table("billing_receivable_detail")]
    public partial class billing_receivable_detail
    {
        public string BILLING_CONSTRAINT_FIELD { get; set; }
        public string BILLING_CONSTRAINT_VALUE { get; set; }
        public string BILLING_ENTITY_ID { get; set; }
        /// <summary>
        /// BILLING_TABLE, BILLING_FIELD and the constraint field and value are stored as plain
        /// strings, and nothing in this class checks them against real tables.
        /// </summary>
        public string BILLING_FIELD { get; set; }
        public string BILLING_LEVEL_FILED { get; set; }
        public string BILLING_LEVEL_VALUE_ID { get; set; }
        public decimal? BILLING_PRICE { get; set; }
        public decimal? BILLING_QTY { get; set; }
        public string BILLING_RECEIVABLE_DETAIL_ID { get; set; }
        public string BILLING_TABLE { get; set; }
        public string CALCULATE_TYPE { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        /// <summary>
        /// CONFIRMED_CHARGE is nullable and separate from RECEIVABLE_CHARGE; nothing here sets one
        /// from the other.
        /// </summary>
        public decimal? CONFIRMED_CHARGE { get; set; }
        public decimal CONTRACT_CHARGE { get; set; }
        public decimal? CONTRACT_PRICE { get; set; }
        public string CURRENCY_SC { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string IS_SYS { get; set; }
        public decimal? LEVEL_LINE_ID { get; set; }
        /// <summary>
        /// This composite-key member gets no generated value, so the caller numbers the lines
        /// within a receivable.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal LOW_CHARGE { get; set; }
        public decimal ORIGINAL_BILLING_QTY { get; set; }
        public decimal? ORIGINAL_CHARGE { get; set; }
        public string OWNER_ID { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string RATE_ID { get; set; }
        public decimal? RECEIVABLE_CHARGE { get; set; }
        public string RECEIVABLE_ID { get; set; }
        public string RECEIVABLE_STATUS_SC { get; set; }
        public string TAX_CATEGORY { get; set; }
        public decimal? TAX_CHARGE { get; set; }
        public decimal? TAX_RATE { get; set; }
        public string TIME_PERIOD { get; set; }
        public string WH_ID { get; set; }
    }
}
