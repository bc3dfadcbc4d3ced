using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table bom_validation_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BOM_VALIDATION_RULE_ID))]
    [Table("bom_validation_rule")]
    public partial class bom_validation_rule
    {
        public string BOM_VALIDATION_RULE_ID { get; set; }
        public string BOM_VALIDATION_RULE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
