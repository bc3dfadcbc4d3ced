using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_status: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("shipping_status")]
    public partial class shipping_status
    {
        public string ORDER_ID { get; set; }
    }
}
