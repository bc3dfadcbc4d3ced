using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table relay_selection_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RELAY_SELECTION_ID))]
    [Table("relay_selection_rule")]
    public partial class relay_selection_rule
    {
        public string RELAY_SELECTION_ID { get; set; }
    }
}
