using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_task: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("putaway_task")]
    public partial class putaway_task
    {
    }
}
