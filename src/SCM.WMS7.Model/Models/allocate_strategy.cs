using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table allocate_strategy: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ALLOCATE_STRATEGY_ID))]
    [Table("allocate_strategy")]
    public partial class allocate_strategy
    {
        public string ALLOCATE_STRATEGY_ID { get; set; }
        public string CONDITION_SQL { get; set; }
        public string IS_ACTIVE { get; set; }
        public string ORDER_BY { get; set; }
    }
}
