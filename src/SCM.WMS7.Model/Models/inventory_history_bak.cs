using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inventory_history_bak: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inventory_history_bak")]
    public partial class inventory_history_bak
    {
    }
}
