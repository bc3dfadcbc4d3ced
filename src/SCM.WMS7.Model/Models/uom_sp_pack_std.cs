using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table uom_sp_pack_std: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("uom_sp_pack_std")]
    public partial class uom_sp_pack_std
    {
    }
}
