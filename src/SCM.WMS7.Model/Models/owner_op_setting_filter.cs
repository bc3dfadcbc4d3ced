/*
 * Maps owner_op_setting_filter, one filter condition (table, field, operator, value, GROUP, LOGIC)
 * for the owner_op_setting named by OOPS_GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table owner_op_setting_filter: the columns the service layer reads and writes.</summary>
    [Table("owner_op_setting_filter")]
    public partial class owner_op_setting_filter
    {
        /// <summary>
        /// This class declares no PrimaryKey attribute and has no GUID column, unlike the
        /// GUID-keyed owner_rp_setting_filter.
        /// </summary>
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public string LOGIC { get; set; }
        public string OOPS_GUID { get; set; }
        public string OPERATOR { get; set; }
    }
}
