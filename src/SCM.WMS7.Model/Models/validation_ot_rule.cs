using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table validation_ot_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VALIDATION_OT_RULE_ID))]
    [Table("validation_ot_rule")]
    public partial class validation_ot_rule
    {
        public string IS_DEFAULT { get; set; }
        public string VALIDATION_OT_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
