using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table workstation_assignment_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WS_ASSIGNMENT_RULE_ID))]
    [Table("workstation_assignment_rule")]
    public partial class workstation_assignment_rule
    {
        public string IS_ACTIVE { get; set; }
        public string MODULE { get; set; }
        public string WS_ASSIGNMENT_RULE_ID { get; set; }
    }
}
