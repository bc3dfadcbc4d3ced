/*
 * Maps the v_shipping_packing_detail_list view for EF Core queries only. Each row pairs a packing
 * id and a carton with one SKU's quantities, and [Keyless] keeps the rows untracked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_packing_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_packing_detail_list")]
    public partial class v_shipping_packing_detail_list
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_QTY { get; set; }
        /// <summary>
        /// CARTON_STATUS is the only non-nullable number here; a NULL status makes EF Core throw,
        /// while the quantity and weight columns may be NULL.
        /// </summary>
        public int CARTON_STATUS { get; set; }
        public string CARTON_TYPE { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACKING_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
