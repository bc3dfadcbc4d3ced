/*
 * Maps consumables_match_rule_detail rows keyed by GUID. CONSUMABLES_MATCH_RULE_ID and LINE_ID are
 * plain columns, so EF Core does not stop two rows from sharing the same rule and line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table consumables_match_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("consumables_match_rule_detail")]
    public partial class consumables_match_rule_detail
    {
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }
        public string CONSUMABLES_REGIRST_PROCESS { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string CONSUMABLES_REGIRST_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
