/*
 * Maps owner_rp_setting_filter, one filter condition per GUID (table, field, operator, value,
 * GROUP, LOGIC) for the owner_rp_setting named by ORPS_GUID. It is reachable from that header's
 * owner_rp_setting_filters collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table owner_rp_setting_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("owner_rp_setting_filter")]
    public partial class owner_rp_setting_filter
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public string GUID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        /// <summary>
        /// ORPS_GUID holds the header's key value.
        /// </summary>
        public string ORPS_GUID { get; set; }
    }
}
