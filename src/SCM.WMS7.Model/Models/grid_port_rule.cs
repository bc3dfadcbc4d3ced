using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table grid_port_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GRID_PORT_RULE_ID))]
    [Table("grid_port_rule")]
    public partial class grid_port_rule
    {
        public string GRID_PORT_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string GRID_PORT_RULE_NAME { get; set; }
    }
}
