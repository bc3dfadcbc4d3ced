using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table bno: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("bno")]
    public partial class bno
    {
        public string customerid { get; set; }
        [NotMapped]
        public List<string> shippingorderids { get; set; }
        public string skuid { get; set; }
    }
}
