using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ob_route_rule: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ob_route_rule")]
    public partial class ob_route_rule
    {
    }
}
