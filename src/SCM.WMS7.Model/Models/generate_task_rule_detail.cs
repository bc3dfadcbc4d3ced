/*
 * Maps generate_task_rule_detail rows through EF Core under a composite key of
 * GENERATE_TASK_RULE_ID then LINE_ID; most other columns are string IDs and codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table generate_task_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GENERATE_TASK_RULE_ID), nameof(LINE_ID))]
    [Table("generate_task_rule_detail")]
    public partial class generate_task_rule_detail
    {
        public string AREA_ID { get; set; }
        public string CONSTRAINTS_ID { get; set; }
        public string CUSTOMER_CONSTRAINT_ID { get; set; }
        /// <summary>
        /// Non-nullable decimal, 0 on a new object unless set.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string GENERATE_TASK_RULE_ID { get; set; }
        /// <summary>
        /// String flag, compared as text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// Second key part. Find takes values in key order with LINE_ID as a decimal, so Find("R1",
        /// 1m) works, while Find("R1", 1) fails EF Core's type check.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOCATION_CONSTRAINT_ID { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string OTHER_AREA_ID { get; set; }
        public string OTHER_ZONE_ID { get; set; }
        public string OUTBOUND_CONSTRAINT_ID { get; set; }
        public string PICK_TASK_TYPE { get; set; }
        public string RELAY_RULE_ID { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public string TASK_CONTAINER_RULE_ID { get; set; }
        public string TASK_DIMENSION { get; set; }
        /// <summary>
        /// Stored as a string, not a number, unlike the int status columns in
        /// grid_port_rule_detail.
        /// </summary>
        public string TASK_STATUS { get; set; }
        public string ZONE_ID { get; set; }
    }
}
