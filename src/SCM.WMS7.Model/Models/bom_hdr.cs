using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table bom_hdr: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("bom_hdr")]
    public partial class bom_hdr
    {
    }
}
