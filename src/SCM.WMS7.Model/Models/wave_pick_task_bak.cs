using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_pick_task_bak: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wave_pick_task_bak")]
    public partial class wave_pick_task_bak
    {
    }
}
