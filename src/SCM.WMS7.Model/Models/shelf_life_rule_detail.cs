using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shelf_life_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("shelf_life_rule_detail")]
    public partial class shelf_life_rule_detail
    {
        public string ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal REMAIN_DAYS { get; set; }
        public string SKU_ID { get; set; }
    }
}
