using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table putaway_rule_sort: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("putaway_rule_sort")]
    public partial class putaway_rule_sort
    {
        public string GUID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
    }
}
