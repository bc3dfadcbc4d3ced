/*
 * Maps the task_container_rule table for Entity Framework Core with TASK_CONTAINER_RULE_ID as the
 * key, holding a name, an IS_ACTIVE string flag and two text settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_container_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TASK_CONTAINER_RULE_ID))]
    [Table("task_container_rule")]
    public partial class task_container_rule
    {
        public string CONTAINER_CATEGORY { get; set; }
        /// <summary>
        /// Stored as text, and this class does not parse it as a number.
        /// </summary>
        public string CONTAINER_TASK_LIMIT { get; set; }
        public string TASK_CONTAINER_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TASK_CONTAINER_RULE_NAME { get; set; }
    }
}
