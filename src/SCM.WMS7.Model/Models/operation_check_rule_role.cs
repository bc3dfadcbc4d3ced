/*
 * Maps operation_check_rule_role, which links a role to an operation rule and carries audit
 * columns. The class holds values only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table operation_check_rule_role: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROLE_ID))]
    [Table("operation_check_rule_role")]
    public partial class operation_check_rule_role
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string OPERATION_RULE_ID { get; set; }
        /// <summary>
        /// The key is ROLE_ID alone, so each role can have only one row in the table, whatever its
        /// OPERATION_RULE_ID or WH_ID.
        /// </summary>
        public string ROLE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
