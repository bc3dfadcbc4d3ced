/*
 * Maps rows of the wave_pick_task_detail table to objects keyed by a GUID string. Each row holds
 * TASK_ID as a plain column, so many detail rows can share one task and one order line. Almost
 * every numeric column is nullable, so an unset quantity or status stays NULL instead of turning
 * into 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_pick_task_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("wave_pick_task_detail")]
    public partial class wave_pick_task_detail
    {
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string FCL_LOGO { get; set; }
        /// <summary>
        /// This is the key. It must be filled before insert, and a repeated value makes the insert
        /// fail.
        /// </summary>
        public string GUID { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// This is nullable, so a detail not tied to an order line can leave it empty.
        /// </summary>
        public decimal? ORDER_LINE_ID { get; set; }
        public int? ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY and PICKED_QTY are both nullable. A line not yet picked can hold NULL, which is
        /// distinct from a picked quantity of 0.
        /// </summary>
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_AREA { get; set; }
        public string PICK_ID { get; set; }
        public string PICK_LOC { get; set; }
        /// <summary>
        /// This is a status kept as a nullable decimal, so it compares as a number, for example 2m,
        /// not as text.
        /// </summary>
        public decimal? PICK_STATUS { get; set; }
        public string PREALLOCATE_ID { get; set; }
        public string REPLENISHMENT_STATUS { get; set; }
        public string REPLENISHMENT_TASK_ID { get; set; }
        /// <summary>
        /// SEQ_NO is the one non-nullable decimal here. A row added without it is saved with 0, and
        /// reading a NULL from the table throws.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        /// <summary>
        /// This is nullable, so a detail with no stock-up line leaves it empty.
        /// </summary>
        public decimal? STOCKUP_LINE_ID { get; set; }
        public string TASK_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF1 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF10 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF2 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF3 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF4 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF5 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF8 { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF9 { get; set; }
    }
}
