using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table do_print_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("do_print_detail")]
    public partial class do_print_detail
    {
        public string DETAIL_UDF11 { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? QTY { get; set; }
        public decimal? SCAN_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
