using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table road_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROAD_ORDER_ID))]
    [Table("road_order")]
    public partial class road_order
    {
        public string IS_ACTIVE { get; set; }
        public string ROAD_ORDER_ID { get; set; }
        public string ROAD_UDF1 { get; set; }
    }
}
