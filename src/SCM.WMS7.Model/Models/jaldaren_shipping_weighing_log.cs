using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table jaldaren_shipping_weighing_log: the columns the service layer reads and writes.</summary>
    [Table("jaldaren_shipping_weighing_log")]
    public partial class jaldaren_shipping_weighing_log
    {
        public string OPERATION_TYPE { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? WEIGHT { get; set; }
    }
}
