/*
 * Maps one line of a multipoint carry rule in multipoint_carry_rule_detail, identified by
 * CARRY_RULE_ID and LINE_ID together. The start and the destination are each described by a table,
 * field and type triple and also by a fixed-value column, all plain strings with no behaviour
 * attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table multipoint_carry_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARRY_RULE_ID), nameof(LINE_ID))]
    [Table("multipoint_carry_rule_detail")]
    public partial class multipoint_carry_rule_detail
    {
        public string CARRY_RULE_ID { get; set; }
        public string DEST_BIT_FIELD { get; set; }
        public string DEST_BIT_TABLE { get; set; }
        public string DEST_BIT_TYPE { get; set; }
        public string DEVICE_TASK_TYPE { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string FIXED_DEST_BIT_VALUE { get; set; }
        public string FIXED_START_BIT_VALUE { get; set; }
        /// <summary>
        /// LINE_ID is unique only within its CARRY_RULE_ID. It is a non-nullable decimal, so an
        /// unset value saves as 0.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string START_BIT_FIELD { get; set; }
        public string START_BIT_TABLE { get; set; }
        public string START_BIT_TYPE { get; set; }
    }
}
