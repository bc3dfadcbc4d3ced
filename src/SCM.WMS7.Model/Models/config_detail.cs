using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table config_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("config_detail")]
    public partial class config_detail
    {
        public string DATA_GROUP { get; set; }
        public string DEFAULT_VALUE { get; set; }
        public string MODULE_ID { get; set; }
    }
}
