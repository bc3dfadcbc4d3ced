using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table relay_rule_set: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RELAY_RULE_SET_ID))]
    [Table("relay_rule_set")]
    public partial class relay_rule_set
    {
        public string RELAY_RULE_SET_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string RELAY_RULE_SET_NAME { get; set; }
    }
}
