/*
 * Maps task_generate_rule rows for EF Core, keyed by TASK_GENERATION_RULE_ID. Rows of
 * task_generate_rule_detail and task_generate_detail_excute also hold a column with this name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_generate_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TASK_GENERATION_RULE_ID))]
    [Table("task_generate_rule")]
    public partial class task_generate_rule
    {
        public string DATA_SOURCE { get; set; }
        /// <summary>
        /// This is a string, not a bool, so filters on it compare text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string TASK_GENERATION_RULE_ID { get; set; }
        public string TASK_SOURCE_CONSTRAINT_ID { get; set; }
        public string GENERATE_DIMENSION { get; set; }
        public string TASK_GENERATION_RULE_NAME { get; set; }
    }
}
