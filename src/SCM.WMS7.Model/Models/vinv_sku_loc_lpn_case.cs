using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinv_sku_loc_lpn_case: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinv_sku_loc_lpn_case")]
    public partial class vinv_sku_loc_lpn_case
    {
    }
}
