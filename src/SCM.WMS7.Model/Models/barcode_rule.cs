/*
 * Maps barcode_rule rows keyed by BARCODE_RULE_ID and holds the rule's detail lines as a
 * navigation collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table barcode_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BARCODE_RULE_ID))]
    [Table("barcode_rule")]
    public partial class barcode_rule
    {
        public string BARCODE_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        /// <summary>
        /// Starts as an empty list, so details can be added to a new rule without a null check.
        /// Each detail carries a BARCODE_RULE_ID column named like this key.
        /// </summary>
        public virtual List<barcode_rule_detail> barcode_rule_detail { get; set; } = new List<barcode_rule_detail>();
    }
}
