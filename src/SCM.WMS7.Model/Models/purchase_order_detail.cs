using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table purchase_order_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("purchase_order_detail")]
    public partial class purchase_order_detail
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
