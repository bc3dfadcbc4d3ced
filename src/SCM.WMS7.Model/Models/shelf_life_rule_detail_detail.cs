using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shelf_life_rule_detail_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHELF_LIFE_RULE_DETAIL_ID))]
    [Table("shelf_life_rule_detail_detail")]
    public partial class shelf_life_rule_detail_detail
    {
        public string OWNER_ID { get; set; }
        public string RULE_ID { get; set; }
        public string SHELF_LIFE_RULE_DETAIL_ID { get; set; }
    }
}
