using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ob_order_type_wo_flow: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ob_order_type_wo_flow")]
    public partial class ob_order_type_wo_flow
    {
    }
}
