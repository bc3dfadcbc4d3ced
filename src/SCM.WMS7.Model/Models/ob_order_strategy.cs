using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ob_order_strategy: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ob_order_strategy")]
    public partial class ob_order_strategy
    {
    }
}
