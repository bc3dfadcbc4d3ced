using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table cnt_gen_id: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("cnt_gen_id")]
    public partial class cnt_gen_id
    {
    }
}
