using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table advise_carton_info: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("advise_carton_info")]
    public partial class advise_carton_info
    {
        public string CARTON_ID { get; set; }
        public decimal CARTON_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
