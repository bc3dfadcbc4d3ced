using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table og_report: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("og_report")]
    public partial class og_report
    {
        public string OUTGOING_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
