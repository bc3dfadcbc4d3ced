using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_stockup_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wave_stockup_detail")]
    public partial class wave_stockup_detail
    {
        public string FCL_LOGO { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public decimal ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string WAVE_ID { get; set; }
    }
}
