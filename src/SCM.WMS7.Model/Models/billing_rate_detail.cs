/*
 * Maps billing_rate_detail rows through EF Core, keyed by RATE_ID with LINE_ID, so a rate has many
 * lines, each with a BREAK, an optional STEP, a price, a holiday price and a billing unit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_rate_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RATE_ID), nameof(LINE_ID))]
    [Table("billing_rate_detail")]
    public partial class billing_rate_detail
    {
        public string BILLING_UNIT { get; set; }
        public decimal BREAK { get; set; }
        public string CONSTRAINT_ID { get; set; }
        /// <summary>
        /// DEFAULT_CHARGE is a nullable int, unlike the decimal prices, so it cannot hold a
        /// fractional amount.
        /// </summary>
        public int? DEFAULT_CHARGE { get; set; }
        public string GROUP_VALUE_ID { get; set; }
        public decimal? HOLIDAY_PRICE { get; set; }
        public string HOLIDAY_TYPE { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal? PRICE { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string RATE_ID { get; set; }
        public string RL_DESC { get; set; }
        public decimal? STEP { get; set; }
        public string TIME_PERIOD { get; set; }
        public string WH_ID { get; set; }
    }
}
