using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_detail_list_batch_stockup: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_detail_list_batch_stockup")]
    public partial class v_shipping_detail_list_batch_stockup
    {
    }
}
