/*
 * Maps one row of early_warning_notice_template for Entity Framework Core, keyed on
 * NOTICE_TEMPLATE.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table early_warning_notice_template: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(NOTICE_TEMPLATE))]
    [Table("early_warning_notice_template")]
    public partial class early_warning_notice_template
    {
        public string EMAIL_TITLE { get; set; }
        public string NOTICE_CONTENT { get; set; }
        /// <summary>
        /// The key. early_warning_rule_notice has a NOTICE_TEMPLATE column of the same name and
        /// type.
        /// </summary>
        public string NOTICE_TEMPLATE { get; set; }
        public string EARLY_WARNING_MODULE { get; set; }
        public string EARLY_WARNING_TYPE { get; set; }
        public string NOTICE_TEMPLATE_NAME { get; set; }
    }
}
