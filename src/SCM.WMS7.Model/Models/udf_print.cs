using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table udf_print: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("udf_print")]
    public partial class udf_print
    {
    }
}
