using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_maintenance_order_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_maintenance_order_list")]
    public partial class v_maintenance_order_list
    {
    }
}
