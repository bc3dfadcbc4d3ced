using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_template: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOC_TEMPLATE_ID))]
    [Table("location_template")]
    public partial class location_template
    {
        public string LOC_TEMPLATE_ID { get; set; }
    }
}
