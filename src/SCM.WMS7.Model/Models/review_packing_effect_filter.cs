using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table review_packing_effect_filter: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("review_packing_effect_filter")]
    public partial class review_packing_effect_filter
    {
        public string REVIEW_PACKING_RULE_ID { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
