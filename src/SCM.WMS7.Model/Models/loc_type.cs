using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table loc_type: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("loc_type")]
    public partial class loc_type
    {
    }
}
