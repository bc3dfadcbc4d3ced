using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table consumables_match_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CONSUMABLES_MATCH_RULE_ID))]
    [Table("consumables_match_rule")]
    public partial class consumables_match_rule
    {
        public string CONSUMABLES_MATCH_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string CONSUMABLES_MATCH_RULE_NAME { get; set; }
    }
}
