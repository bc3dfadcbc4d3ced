/*
 * Maps one line of operation_check_rule_detail, identified by OPERATION_RULE_ID and LINE_ID
 * together, which pairs a module and operation name with a message template and an active flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table operation_check_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OPERATION_RULE_ID), nameof(LINE_ID))]
    [Table("operation_check_rule_detail")]
    public partial class operation_check_rule_detail
    {
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// LINE_ID is unique only within its OPERATION_RULE_ID.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string MODULE_NAME { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        public string TEMPLATE_MSG { get; set; }
    }
}
