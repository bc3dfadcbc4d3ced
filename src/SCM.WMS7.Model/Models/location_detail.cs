using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("location_detail")]
    public partial class location_detail
    {
        public decimal PASSAGE { get; set; }
    }
}
