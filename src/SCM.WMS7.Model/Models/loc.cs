using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table loc: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("loc")]
    public partial class loc
    {
        public string LOC_USAGE_SC { get; set; }
    }
}
