using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table device_interactive_task_rbak: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("device_interactive_task_rbak")]
    public partial class device_interactive_task_rbak
    {
    }
}
