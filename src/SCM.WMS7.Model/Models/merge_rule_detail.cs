using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table merge_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MERGE_RULE_ID))]
    [Table("merge_rule_detail")]
    public partial class merge_rule_detail
    {
        public decimal? LINE_ID { get; set; }
        public string MERGE_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
