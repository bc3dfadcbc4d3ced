using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_author: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("wave_author")]
    public partial class wave_author
    {
    }
}
