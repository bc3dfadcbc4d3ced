using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rf_order_types_newmes: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("rf_order_types_newmes")]
    public partial class rf_order_types_newmes
    {
    }
}
