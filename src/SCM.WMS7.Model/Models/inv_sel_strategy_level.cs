using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_sel_strategy_level: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inv_sel_strategy_level")]
    public partial class inv_sel_strategy_level
    {
    }
}
