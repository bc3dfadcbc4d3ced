using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table exit_assign_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(EXIT_ASSIGN_RULE_ID))]
    [Table("exit_assign_rule")]
    public partial class exit_assign_rule
    {
        public string EXIT_ASSIGN_RULE_ID { get; set; }
        public string EXIT_ASSIGN_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
