using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_otransfer_detail_udf: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inv_otransfer_detail_udf")]
    public partial class inv_otransfer_detail_udf
    {
    }
}
