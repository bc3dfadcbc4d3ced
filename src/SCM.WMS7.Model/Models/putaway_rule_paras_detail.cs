/*
 * Maps putaway_rule_paras_detail rows keyed by PUTAWAY_RULE_ID plus LINE_ID. Each row names a
 * parameter, an operator, a table field, and a value table and field, and carries PTD_LINE_ID and
 * a strategy id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_rule_paras_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PUTAWAY_RULE_ID), nameof(LINE_ID))]
    [Table("putaway_rule_paras_detail")]
    public partial class putaway_rule_paras_detail
    {
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string PARAMETER { get; set; }
        /// <summary>
        /// A non-nullable decimal, so a NULL here throws on read. It is separate from LINE_ID,
        /// which forms the key together with the rule id.
        /// </summary>
        public decimal PTD_LINE_ID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string TABLE_FIELD { get; set; }
        public string VALUE_FIELD { get; set; }
        public string VALUE_FIELD_NAME { get; set; }
        public string VALUE_TABLE { get; set; }
        public string WH_ID { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
    }
}
