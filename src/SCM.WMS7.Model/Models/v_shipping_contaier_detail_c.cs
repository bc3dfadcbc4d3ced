using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_contaier_detail_c: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_contaier_detail_c")]
    public partial class v_shipping_contaier_detail_c
    {
        public string CUSTOMER_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public int? STATUS { get; set; }
        public string WAVE_ID { get; set; }
    }
}
