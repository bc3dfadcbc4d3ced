using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table devan_type_bomflow: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("devan_type_bomflow")]
    public partial class devan_type_bomflow
    {
    }
}
