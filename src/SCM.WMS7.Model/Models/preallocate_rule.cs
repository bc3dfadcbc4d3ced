/*
 * Maps preallocate_rule rows keyed by PREALLOCATE_RULE_ID, tying a warehouse rule to a constraint
 * id and a rotation rule id with active, default and pack-priority flags. preallocate_rule_detail
 * rows carry the same PREALLOCATE_RULE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table preallocate_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PREALLOCATE_RULE_ID))]
    [Table("preallocate_rule")]
    public partial class preallocate_rule
    {
        public string CONSTRAINT_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_PACK_PRIOR { get; set; }
        public string PREALLOCATE_LEVEL_SC { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
