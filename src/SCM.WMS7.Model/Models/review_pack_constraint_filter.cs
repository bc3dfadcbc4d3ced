using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table review_pack_constraint_filter: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("review_pack_constraint_filter")]
    public partial class review_pack_constraint_filter
    {
        public string REVIEW_PACKING_RULE_ID { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
