/*
 * Maps billing_rent rows through EF Core, keyed by RENT_ID; a rent record sets the billing method
 * and time, currency, tax settings and an effective period for a charge object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_rent: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RENT_ID))]
    [Table("billing_rent")]
    public partial class billing_rent
    {
        public string BILLING_METHOD_SC { get; set; }
        public string BILLING_TIME_SC { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CURRENCY_SC { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        /// <summary>
        /// LAST_BILLING_DATE is a string, unlike the DateTime? period dates, so it must be parsed
        /// before it can be compared with them.
        /// </summary>
        public string LAST_BILLING_DATE { get; set; }
        /// <summary>
        /// RENT_BEGIN_PERIOD is a required int, so a new record holds 0 until it is set.
        /// </summary>
        public int RENT_BEGIN_PERIOD { get; set; }
        public string RECEIVABLE_TYPE_SC { get; set; }
        public string RENT_ID { get; set; }
        public decimal STATUS { get; set; }
        public string TAX_CATEGORY { get; set; }
        public decimal? TAX_RATE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
