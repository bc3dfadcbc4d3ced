using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table flw_cnt_types: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("flw_cnt_types")]
    public partial class flw_cnt_types
    {
    }
}
