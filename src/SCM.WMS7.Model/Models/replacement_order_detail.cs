/*
 * Entity Framework Core maps this class onto replacement_order_detail with a composite key of
 * REPLACEMENT_ORDER_ID then LINE_ID, so a line is found only by both values and the same LINE_ID
 * can recur under different orders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table replacement_order_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(REPLACEMENT_ORDER_ID), nameof(LINE_ID))]
    [Table("replacement_order_detail")]
    public partial class replacement_order_detail
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_FLAG { get; set; }
        public string ORDER_TYPE { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        public string REPLACEMENT_TYPE { get; set; }
        public string RORDER_ID { get; set; }
    }
}
