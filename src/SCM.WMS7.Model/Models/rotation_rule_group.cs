/*
 * Maps each rotation_rule_group row to an EF Core entity keyed by ROTATION_RULE_ID plus LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rotation_rule_group: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROTATION_RULE_ID), nameof(LINE_ID))]
    [Table("rotation_rule_group")]
    public partial class rotation_rule_group
    {
        public string GROUP_FIELD { get; set; }
        public string GROUP_FIELD_DESC { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// This table has the same key shape as rotation_rule_detail, but the two are separate
        /// tables, so the same rule and line number can appear in both.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string TABLE_NAME { get; set; }
    }
}
