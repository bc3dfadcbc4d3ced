using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table merge_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MERGE_RULE_ID))]
    [Table("merge_rule")]
    public partial class merge_rule
    {
        public string IS_DEFAULT { get; set; }
        public string MERGE_FILTER_SQL { get; set; }
        public string MERGE_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
