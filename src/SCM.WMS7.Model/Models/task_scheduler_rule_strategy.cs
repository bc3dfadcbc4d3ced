using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_scheduler_rule_strategy: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("task_scheduler_rule_strategy")]
    public partial class task_scheduler_rule_strategy
    {
    }
}
