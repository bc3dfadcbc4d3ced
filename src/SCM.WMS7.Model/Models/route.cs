using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table route: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("route")]
    public partial class route
    {
    }
}
