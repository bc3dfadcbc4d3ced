using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_packing_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_packing_detail_list")]
    public partial class v_packing_detail_list
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public decimal? THEORY_WEIGHT { get; set; }
    }
}
