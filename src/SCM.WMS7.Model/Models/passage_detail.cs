using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table passage_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("passage_detail")]
    public partial class passage_detail
    {
        public int STATUS { get; set; }
    }
}
