/*
 * Maps the v_shipping_pick_list_by_menu view for EF Core queries only. Each row gives an order
 * line's SKU, location, lot, case and LPN with the order status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_pick_list_by_menu: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_pick_list_by_menu")]
    public partial class v_shipping_pick_list_by_menu
    {
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// ORDER_LINE_ID is non-nullable here, unlike in v_shipping_pick_list, so EF Core throws on
        /// a NULL line id.
        /// </summary>
        public decimal ORDER_LINE_ID { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
