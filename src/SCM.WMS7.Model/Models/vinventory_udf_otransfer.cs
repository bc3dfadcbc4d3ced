using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinventory_udf_otransfer: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinventory_udf_otransfer")]
    public partial class vinventory_udf_otransfer
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
    }
}
