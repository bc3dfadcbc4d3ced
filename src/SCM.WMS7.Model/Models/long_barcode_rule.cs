using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table long_barcode_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LONG_BARCODE_RULE_ID))]
    [Table("long_barcode_rule")]
    public partial class long_barcode_rule
    {
        public string IS_ACTIVE { get; set; }
        public string LONG_BARCODE_RULE_ID { get; set; }
        public string LONG_BARCODE_RULE_NAME { get; set; }
    }
}
