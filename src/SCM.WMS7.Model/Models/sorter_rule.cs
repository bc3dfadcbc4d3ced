using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sorter_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SORTER_RULE_ID))]
    [Table("sorter_rule")]
    public partial class sorter_rule
    {
        public string IS_ACTIVE { get; set; }
        public string SORTER_RULE_ID { get; set; }
        public string SORTER_RULE_UDF1 { get; set; }
    }
}
