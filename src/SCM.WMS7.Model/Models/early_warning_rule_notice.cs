/*
 * Maps one row of early_warning_rule_notice for Entity Framework Core, keyed on GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table early_warning_rule_notice: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("early_warning_rule_notice")]
    public partial class early_warning_rule_notice
    {
        public string EARLY_WARNING_RULE_ID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Not part of the key, so the same rule id and line may repeat across rows.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string NOTICE_EMAIL { get; set; }
        public string NOTICE_FORM { get; set; }
        public string NOTICE_MODE { get; set; }
        public string NOTICE_OBJECT { get; set; }
        /// <summary>
        /// Has the same name and type as the key of early_warning_notice_template.
        /// </summary>
        public string NOTICE_TEMPLATE { get; set; }
    }
}
