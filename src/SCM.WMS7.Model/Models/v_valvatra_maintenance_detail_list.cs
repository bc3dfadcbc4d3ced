/*
 * Maps the v_valvatra_maintenance_detail_list view for EF Core queries only. Each row is a
 * maintenance order line with its SKU, lot, location, quantity, method, measures, result and
 * status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_valvatra_maintenance_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_valvatra_maintenance_detail_list")]
    public partial class v_valvatra_maintenance_detail_list
    {
        public string CASE_ID { get; set; }
        public string EXIST_ISSUES { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID and MAINTENANCE_ORDER_STATUS_SC are the only non-nullable columns; a NULL in
        /// either makes EF Core throw.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string MAINTENANCE_BY { get; set; }
        public DateTime? MAINTENANCE_DATE { get; set; }
        /// <summary>
        /// MAINTENANCE_MEASURES_SC, MAINTENANCE_METHOD_SC and MAINTENANCE_RESULT_SC are strings,
        /// while the order status is an int, so filters compare them differently.
        /// </summary>
        public string MAINTENANCE_MEASURES_SC { get; set; }
        public string MAINTENANCE_METHOD_SC { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        /// <summary>
        /// Nullable, so a line without a maintenance quantity reads as null rather than 0.
        /// </summary>
        public decimal? MAINTENANCE_QTY { get; set; }
        public string MAINTENANCE_RESULT_SC { get; set; }
        public string MOD_REMARK { get; set; }
        public string SKU_ID { get; set; }
    }
}
