using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_scan: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("location_scan")]
    public partial class location_scan
    {
    }
}
