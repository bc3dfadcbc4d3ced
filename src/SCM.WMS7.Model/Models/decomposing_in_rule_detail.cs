using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table decomposing_in_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DECOMPOSING_IN_RULE_ID), nameof(LINE_ID))]
    [Table("decomposing_in_rule_detail")]
    public partial class decomposing_in_rule_detail
    {
        public string DECOMPOSING_IN_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LINE_ID { get; set; }
    }
}
