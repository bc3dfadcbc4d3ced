using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table qc_detail_result: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("qc_detail_result")]
    public partial class qc_detail_result
    {
    }
}
