/*
 * Links a packing to each shipping order it covers. The key is the pair of ids, so one packing may
 * list many orders and an order may appear in many packings, with a separate int status per pair
 * that defaults to 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_packing_order_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_PACKING_ID), nameof(SHIPPING_ORDER_ID))]
    [Table("shipping_packing_order_list")]
    public partial class shipping_packing_order_list
    {
        public int PACKING_STATUS_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
    }
}
