using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_detail_lpn_view: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("receipt_detail_lpn_view")]
    public partial class receipt_detail_lpn_view
    {
    }
}
