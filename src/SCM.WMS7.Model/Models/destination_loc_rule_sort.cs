using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table destination_loc_rule_sort: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DESTINATION_LOC_RULE_ID), nameof(LINE_ID))]
    [Table("destination_loc_rule_sort")]
    public partial class destination_loc_rule_sort
    {
        public string DESTINATION_LOC_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
