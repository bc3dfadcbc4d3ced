/*
 * Maps putaway_rule header rows keyed by PUTAWAY_RULE_ID, with a warehouse and an active flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PUTAWAY_RULE_ID))]
    [Table("putaway_rule")]
    public partial class putaway_rule
    {
        public string IS_ACTIVE { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string WH_ID { get; set; }

        /// <summary>
        /// Initialized empty, so it is never null on a new object. It holds parameter rows only
        /// after EF Core loads them.
        /// </summary>
        public virtual List<putaway_rule_paras_detail> putaway_rule_paras_detail { get; set; } = new List<putaway_rule_paras_detail>();
    }
}
