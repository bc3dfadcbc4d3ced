using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_order_action: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID))]
    [Table("shipping_order_action")]
    public partial class shipping_order_action
    {
        public string ACTION_CODE { get; set; }
        public string ACTION_FLAG { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
