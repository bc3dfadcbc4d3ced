/*
 * Maps rows of the v_shipping_equipment_detail view for querying only: [Keyless] means EF Core
 * never change-tracks these rows, so they cannot be updated or inserted through the context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_equipment_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_equipment_detail")]
    public partial class v_shipping_equipment_detail
    {
        public DateTime? ACTUAL_SHIP_DATE { get; set; }
        public string AREA_ID { get; set; }
        public string EQIPMENT_STATUS { get; set; }
        public string EQUIPMENT_NO { get; set; }
        /// <summary>
        /// This is the only non-nullable column in the view, so EF Core throws while reading a row
        /// whose SED_LINE_ID is NULL; the date and quantity columns accept NULL.
        /// </summary>
        public decimal SED_LINE_ID { get; set; }
        public string SHIPPING_EQUIPMENT_UDF3 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? TOTAL_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
    }
}
