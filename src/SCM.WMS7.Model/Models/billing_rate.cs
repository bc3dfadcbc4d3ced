/*
 * Maps billing_rate rows through EF Core, keyed by RATE_ID; a rate links a contract to a price
 * method and holds tax settings and a minimum LOW_CHARGE.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_rate: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RATE_ID))]
    [Table("billing_rate")]
    public partial class billing_rate
    {
        public string CALCULATE_TYPE { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        public string CONTRACT_ID { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        /// <summary>
        /// Both dates are nullable, so a rate without an EFFECTIVE_DATE or EXPIRATION_DATE reads
        /// back null there, and any date check must handle that.
        /// </summary>
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        public decimal LOW_CHARGE { get; set; }
        public string PRICE_METHOD_ID { get; set; }
        public string RATE_ID { get; set; }
        public string RATE_NAME { get; set; }
        public string ST_RATE_ID { get; set; }
        public string TAX_CATEGORY { get; set; }
        public decimal? TAX_RATE { get; set; }
        public string TIME_FRAME_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
