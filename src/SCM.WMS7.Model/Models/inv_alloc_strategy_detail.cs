using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_alloc_strategy_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inv_alloc_strategy_detail")]
    public partial class inv_alloc_strategy_detail
    {
    }
}
