using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_priority: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("task_priority")]
    public partial class task_priority
    {
    }
}
