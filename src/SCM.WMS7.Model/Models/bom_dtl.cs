using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table bom_dtl: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("bom_dtl")]
    public partial class bom_dtl
    {
    }
}
