using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dorlerix_carrier_config_line: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tt_dorlerix_carrier_config_line")]
    public partial class tt_dorlerix_carrier_config_line
    {
        public string CARRIER_CONFIG_ID { get; set; }
        public string MAINTENANCE_FIELD { get; set; }
        public string MAINTENANCE_VALUE { get; set; }
    }
}
