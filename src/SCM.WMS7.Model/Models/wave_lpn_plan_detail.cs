using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_lpn_plan_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wave_lpn_plan_detail")]
    public partial class wave_lpn_plan_detail
    {
    }
}
