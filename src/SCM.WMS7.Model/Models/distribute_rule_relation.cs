/*
 * Maps one row of distribute_rule_relation for Entity Framework Core, keyed on DISTRIBUTE_RULE_ID
 * together with LINE_ID. Each row pairs an inbound table and field with an outbound table and
 * field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table distribute_rule_relation: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DISTRIBUTE_RULE_ID), nameof(LINE_ID))]
    [Table("distribute_rule_relation")]
    public partial class distribute_rule_relation
    {
        public string DISTRIBUTE_RULE_ID { get; set; }
        /// <summary>
        /// Not part of the key, so it does not decide row identity for EF Core.
        /// </summary>
        public string GUID { get; set; }
        public string INBOUND_TABLE { get; set; }
        public string INBOUND_TABLE_FIELD { get; set; }
        /// <summary>
        /// Second key part, a decimal, so one rule can hold several relation lines.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string OUTBOUND_TABLE { get; set; }
        public string OUTBOUND_TABLE_FIELD { get; set; }
    }
}
