using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_wave_lpn_plan_detail_merge: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_wave_lpn_plan_detail_merge")]
    public partial class v_wave_lpn_plan_detail_merge
    {
    }
}
