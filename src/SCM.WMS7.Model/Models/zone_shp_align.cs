using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table zone_shp_align: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ZONE_ID))]
    [Table("zone_shp_align")]
    public partial class zone_shp_align
    {
        public string CARRIER_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
