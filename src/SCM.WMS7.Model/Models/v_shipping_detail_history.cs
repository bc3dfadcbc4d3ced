using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_detail_history: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_detail_history")]
    public partial class v_shipping_detail_history
    {
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
