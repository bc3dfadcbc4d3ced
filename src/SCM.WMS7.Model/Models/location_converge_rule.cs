using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_converge_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOC_CONVERGE_RULE_ID))]
    [Table("location_converge_rule")]
    public partial class location_converge_rule
    {
        public string IS_ACTIVE { get; set; }
        public string LOC_CONVERGE_RULE_ID { get; set; }
        public string LOC_CONVERGE_RULE_NAME { get; set; }
    }
}
