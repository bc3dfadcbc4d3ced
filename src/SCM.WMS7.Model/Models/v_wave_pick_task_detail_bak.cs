using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_wave_pick_task_detail_bak: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_wave_pick_task_detail_bak")]
    public partial class v_wave_pick_task_detail_bak
    {
    }
}
