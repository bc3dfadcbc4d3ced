using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vowner: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vowner")]
    public partial class vowner
    {
        public string OWNER_ID { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
    }
}
