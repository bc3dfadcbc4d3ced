using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_replenishment_execute: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inv_replenishment_execute")]
    public partial class inv_replenishment_execute
    {
    }
}
