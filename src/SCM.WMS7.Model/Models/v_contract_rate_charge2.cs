/*
 * Reads rows of the v_contract_rate_charge2 view as keyless, untracked objects. It exposes a
 * subset of the contract and rate columns found in v_contract_rate_charge, with the same names and
 * types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_contract_rate_charge2: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_contract_rate_charge2")]
    public partial class v_contract_rate_charge2
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CONTRACT_MATCHING_TIMING_SC { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        public DateTime? RATE_EFFECTIVE_DATE { get; set; }
        public DateTime? RATE_EXPIRATION_DATE { get; set; }
        /// <summary>
        /// A nullable decimal, as in v_contract_rate_charge, so code written against either view
        /// can compare STATUS the same way.
        /// </summary>
        public decimal? STATUS { get; set; }
    }
}
