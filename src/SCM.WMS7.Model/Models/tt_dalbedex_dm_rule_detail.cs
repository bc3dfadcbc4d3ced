using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dalbedex_dm_rule_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tt_dalbedex_dm_rule_detail")]
    public partial class tt_dalbedex_dm_rule_detail
    {
        public decimal? DM_QTY { get; set; }
        public string RULE_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal SKU_ORDER_QTY { get; set; }
    }
}
