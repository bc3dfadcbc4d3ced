/*
 * Maps the v_shipping_pick_list_scd view for EF Core queries only. It carries pick-side customer,
 * owner, SKU and target LPN columns, and rows are never change-tracked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_pick_list_scd: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_pick_list_scd")]
    public partial class v_shipping_pick_list_scd
    {
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string IS_BIND_CONTAINER { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC is non-nullable; a NULL from the view makes EF Core throw while reading
        /// the row.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_UDF3 { get; set; }
        public string PICK_UDF4 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
