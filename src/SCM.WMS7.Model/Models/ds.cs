using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ds: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ds")]
    public partial class ds
    {
        public decimal ORDER_LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
