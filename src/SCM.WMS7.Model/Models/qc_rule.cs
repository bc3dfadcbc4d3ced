using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table qc_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(QC_RULE_ID))]
    [Table("qc_rule")]
    public partial class qc_rule
    {
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string QC_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
