/*
 * Maps exit_assign_rule_detail rows through EF Core, keyed by GUID, so EXIT_ASSIGN_RULE_ID with
 * LINE_ID is not the key here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table exit_assign_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("exit_assign_rule_detail")]
    public partial class exit_assign_rule_detail
    {
        public string CONSTRAINT_ID { get; set; }
        public string EXIT_ASSIGN_RULE_ID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Non-nullable decimal that starts at 0 on a new object; Find is not keyed on it.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC_CONSTRAINT_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string OUT_LOC { get; set; }
        public string OUT_LOC_TYPE { get; set; }
        public string ASSIGN_DIMENSION { get; set; }
        public string ASSIGN_STRATEGY { get; set; }
        /// <summary>
        /// Stored as a string, so any flag value is matched as text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
    }
}
