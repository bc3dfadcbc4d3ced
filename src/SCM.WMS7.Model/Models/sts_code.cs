using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sts_code: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("sts_code")]
    public partial class sts_code
    {
    }
}
