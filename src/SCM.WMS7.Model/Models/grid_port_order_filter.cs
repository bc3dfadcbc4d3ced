using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table grid_port_order_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("grid_port_order_filter")]
    public partial class grid_port_order_filter
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string GUID { get; set; }
    }
}
