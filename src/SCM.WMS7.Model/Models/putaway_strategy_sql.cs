using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_strategy_sql: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PUTAWAY_STRATEGY_ID))]
    [Table("putaway_strategy_sql")]
    public partial class putaway_strategy_sql
    {
        public string PUTAWAY_STRATEGY_ID { get; set; }
    }
}
