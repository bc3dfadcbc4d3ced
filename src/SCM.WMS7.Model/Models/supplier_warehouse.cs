using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table supplier_warehouse: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("supplier_warehouse")]
    public partial class supplier_warehouse
    {
    }
}
