/*
 * Maps generate_task_rule rows through EF Core, one per GENERATE_TASK_RULE_ID, which
 * generate_task_rule_detail also uses as the first part of its key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table generate_task_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GENERATE_TASK_RULE_ID))]
    [Table("generate_task_rule")]
    public partial class generate_task_rule
    {
        public string BILL_TYPE { get; set; }
        public string EXCUTE_MODE { get; set; }
        public string GENERATE_TASK_RULE_ID { get; set; }
        /// <summary>
        /// Same name as the first key column of grid_port_rule_detail.
        /// </summary>
        public string GRID_PORT_RULE_ID { get; set; }
        public string LOC_CONVERGE_RULE_ID { get; set; }
        public string GENERATE_TASK_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
