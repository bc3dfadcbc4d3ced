using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table device_task_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DEVICE_TASK_RULE_ID))]
    [Table("device_task_rule")]
    public partial class device_task_rule
    {
        public string DEVICE_TASK_RULE_ID { get; set; }
        public string DEVICE_TASK_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
