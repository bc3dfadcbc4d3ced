using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_empty_location: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_empty_location")]
    public partial class v_empty_location
    {
        public string LOC { get; set; }
        public string STATUS { get; set; }
        public string ZONE_ID { get; set; }
    }
}
