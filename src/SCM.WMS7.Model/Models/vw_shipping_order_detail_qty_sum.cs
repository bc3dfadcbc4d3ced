using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vw_shipping_order_detail_qty_sum: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vw_shipping_order_detail_qty_sum")]
    public partial class vw_shipping_order_detail_qty_sum
    {
    }
}
