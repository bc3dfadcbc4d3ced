using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table serial_collect_ratio: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SERIAL_RULE_ID), nameof(LINE_ID))]
    [Table("serial_collect_ratio")]
    public partial class serial_collect_ratio
    {
        public string BUSINESS_TYPE_SC { get; set; }
        public decimal LINE_ID { get; set; }
        public string SERIAL_RULE_ID { get; set; }
    }
}
