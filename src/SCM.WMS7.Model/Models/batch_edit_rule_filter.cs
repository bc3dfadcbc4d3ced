using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table batch_edit_rule_filter: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("batch_edit_rule_filter")]
    public partial class batch_edit_rule_filter
    {
        public string RULE_ID { get; set; }
    }
}
