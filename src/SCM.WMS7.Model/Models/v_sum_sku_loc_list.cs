using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_sum_sku_loc_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_sum_sku_loc_list")]
    public partial class v_sum_sku_loc_list
    {
    }
}
