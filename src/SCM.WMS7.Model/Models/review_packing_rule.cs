using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table review_packing_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(REVIEW_PACKING_RULE_ID))]
    [Table("review_packing_rule")]
    public partial class review_packing_rule
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string REVIEW_PACKING_RULE_ID { get; set; }
    }
}
