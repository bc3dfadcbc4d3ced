using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table grid_port_sequence: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("grid_port_sequence")]
    public partial class grid_port_sequence
    {
        public string _ { get; set; }
    }
}
