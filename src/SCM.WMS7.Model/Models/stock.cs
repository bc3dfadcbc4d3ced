using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table stock: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LPN_ID))]
    [Table("stock")]
    public partial class stock
    {
        public string LPN_ID { get; set; }
    }
}
