using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_device_task_resp: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_device_task_resp")]
    public partial class v_device_task_resp
    {
    }
}
