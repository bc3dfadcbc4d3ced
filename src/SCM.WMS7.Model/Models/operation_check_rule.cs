using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table operation_check_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OPERATION_RULE_ID))]
    [Table("operation_check_rule")]
    public partial class operation_check_rule
    {
        public string IS_ACTIVE { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        public string OPERATION_RULE_NAME { get; set; }
    }
}
