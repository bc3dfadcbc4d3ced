using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_generate_mining: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("task_generate_mining")]
    public partial class task_generate_mining
    {
        public string GUID { get; set; }
        public string TASK_GENERATION_RULE_ID { get; set; }
    }
}
