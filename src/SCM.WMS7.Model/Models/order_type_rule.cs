using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table order_type_rule: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("order_type_rule")]
    public partial class order_type_rule
    {
    }
}
