using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table invcomparedetail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("invcomparedetail")]
    public partial class invcomparedetail
    {
    }
}
