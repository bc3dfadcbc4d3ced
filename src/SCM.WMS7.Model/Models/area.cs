using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table area: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(AREA_ID))]
    [Table("area")]
    public partial class area
    {
        public string AREA_ID { get; set; }
        public string AREA_NAME { get; set; }
        public string AREA_TYPE { get; set; }
        public string A_UDF1 { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
