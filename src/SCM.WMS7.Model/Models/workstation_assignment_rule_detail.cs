/*
 * Maps one row of workstation_assignment_rule_detail for Entity Framework Core. The key is the
 * pair WS_ASSIGNMENT_RULE_ID and LINE_ID, so lines are numbered within their rule. The edit DTO's
 * SORT_FIELD1/SORT_SC1 and SORT_FIELD2/SORT_SC2 pairs have the same names as the columns here, and
 * WorkstationAssignmentRuleService turns those pairs into workstation_assignment_rule_sort rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table workstation_assignment_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WS_ASSIGNMENT_RULE_ID), nameof(LINE_ID))]
    [Table("workstation_assignment_rule_detail")]
    public partial class workstation_assignment_rule_detail
    {
        public string API_ADDRESS { get; set; }
        public string EQUIPMENT_CONSTRAINT_ID { get; set; }
        public decimal EXECUTION_ORDER { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal MAXIMUM_ORDER_QUANTITY { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string PROC_NAME { get; set; }
        /// <summary>
        /// Nullable, unlike the other decimal columns, so a line may have no SIMILARITY_RATIO at
        /// all.
        /// </summary>
        public decimal? SIMILARITY_RATIO { get; set; }
        public string TASK_ASSIGNMENT_WAY { get; set; }
        public string TASK_DIMENSION { get; set; }
        public string WS_ASSIGNMENT_RULE_ID { get; set; }
        public string SORT_FIELD1 { get; set; }
        public string SORT_SC1 { get; set; }
        public string SORT_FIELD2 { get; set; }
        public string SORT_SC2 { get; set; }
    }
}
