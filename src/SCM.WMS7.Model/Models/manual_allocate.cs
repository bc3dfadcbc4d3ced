using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table manual_allocate: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("manual_allocate")]
    public partial class manual_allocate
    {
        public string SEQ_NO { get; set; }
    }
}
