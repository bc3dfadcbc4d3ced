using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_tally_work_order: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_tally_work_order")]
    public partial class v_tally_work_order
    {
    }
}
