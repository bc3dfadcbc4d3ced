/*
 * Maps grid_port_rule_setting_detail rows through EF Core, keyed by GUID, so GRID_PORT_RULE_ID and
 * LINE_ID are plain columns here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table grid_port_rule_setting_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("grid_port_rule_setting_detail")]
    public partial class grid_port_rule_setting_detail
    {
        public string CUSTOMER_ID { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Nullable, unlike LINE_ID in grid_port_rule_detail.
        /// </summary>
        public decimal? LINE_ID { get; set; }
    }
}
