/*
 * Maps the v_wave_detail_list view for EF Core queries only, pairing each wave with its orders'
 * carrier, status and totals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_wave_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_wave_detail_list")]
    public partial class v_wave_detail_list
    {
        public string CARRIER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// Both totals are non-nullable decimals, so the view must return a number for each of
        /// them, or EF Core throws while reading the row.
        /// </summary>
        public decimal TOTAL_ORDER_QTY { get; set; }
        public decimal TOTAL_STOCKUP_QTY { get; set; }
        public string WAVE_ID { get; set; }
    }
}
