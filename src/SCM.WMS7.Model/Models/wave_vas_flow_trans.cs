using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_vas_flow_trans: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wave_vas_flow_trans")]
    public partial class wave_vas_flow_trans
    {
        public string COL3 { get; set; }
        public string COL4 { get; set; }
    }
}
