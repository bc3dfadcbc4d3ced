using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ext_supplier: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ext_supplier")]
    public partial class ext_supplier
    {
    }
}
