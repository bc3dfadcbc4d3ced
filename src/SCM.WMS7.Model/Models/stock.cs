using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table stock: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("stock")]
    public partial class stock
    {
        public string LPN_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string QUANTITY { get; set; }
        public string SKU { get; set; }
    }
}
