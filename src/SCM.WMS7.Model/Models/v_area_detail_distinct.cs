using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_area_detail_distinct: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_area_detail_distinct")]
    public partial class v_area_detail_distinct
    {
        public string AREA_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
