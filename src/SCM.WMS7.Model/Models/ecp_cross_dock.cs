using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ecp_cross_dock: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ecp_cross_dock")]
    public partial class ecp_cross_dock
    {
    }
}
