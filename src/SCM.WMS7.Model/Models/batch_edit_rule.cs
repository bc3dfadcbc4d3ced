using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table batch_edit_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RULE_ID))]
    [Table("batch_edit_rule")]
    public partial class batch_edit_rule
    {
        public string BUTTON_NAME { get; set; }
        public string IS_DIRECT_UDPATE { get; set; }
        public string MODEL_ID { get; set; }
        public string RULE_ID { get; set; }
    }
}
