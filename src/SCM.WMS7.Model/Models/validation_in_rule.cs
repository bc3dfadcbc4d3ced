/*
 * Maps the table validation_in_rule, keyed by VALIDATION_IN_RULE_ID alone. The context tracks one
 * entity per id, so adding a second with the same id throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table validation_in_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VALIDATION_IN_RULE_ID))]
    [Table("validation_in_rule")]
    public partial class validation_in_rule
    {
        public string CALCULATION_SKU_PALLENT { get; set; }
        /// <summary>
        /// The IS_ flags are strings, not bools, so checks compare text values.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_ENABLE_ASN { get; set; }
        public string IS_MANDATORY_MATCHING_RULE { get; set; }
        public string IS_OVERAGE_VALIDATION_ASN { get; set; }
        public string NONE_LPN_SC { get; set; }
        /// <summary>
        /// PERCENT_OVERAGE_ASN is int?, so null stays distinct from 0 percent.
        /// </summary>
        public int? PERCENT_OVERAGE_ASN { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
