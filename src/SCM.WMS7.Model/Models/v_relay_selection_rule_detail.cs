using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_relay_selection_rule_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_relay_selection_rule_detail")]
    public partial class v_relay_selection_rule_detail
    {
        public string AREA_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string RELAY_SELECTION_ID { get; set; }
        public decimal SORT_ID { get; set; }
    }
}
