using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table flw_adj_types: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("flw_adj_types")]
    public partial class flw_adj_types
    {
    }
}
