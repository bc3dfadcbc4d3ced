using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table uo: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("uo")]
    public partial class uo
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
