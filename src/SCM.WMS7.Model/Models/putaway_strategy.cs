/*
 * Maps one putaway_strategy row for EF Core, with PUTAWAY_STRATEGY_ID as its single string key.
 * Rows of putaway_strategy_detail and putaway_strategy_sort carry the same id as the first part of
 * their keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_strategy: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PUTAWAY_STRATEGY_ID))]
    [Table("putaway_strategy")]
    public partial class putaway_strategy
    {
        public string BUSINESS_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
        public string RULE_CALL_NAME { get; set; }
        public string RULE_PARAMETER { get; set; }
        public string STRATEGY_SQL { get; set; }
        public string WH_ID { get; set; }
    }
}
