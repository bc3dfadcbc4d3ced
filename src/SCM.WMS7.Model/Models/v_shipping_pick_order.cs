/*
 * Maps the v_shipping_pick_order view for EF Core queries only. Each row carries SKU-level
 * allocated, picked, shipped and sowing quantities for an order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_pick_order: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_pick_order")]
    public partial class v_shipping_pick_order
    {
        public decimal ALLOCATED_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public decimal SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// SOWING_QTY, like the other quantities here, is non-nullable, so the view must return 0
        /// rather than NULL.
        /// </summary>
        public decimal SOWING_QTY { get; set; }
    }
}
