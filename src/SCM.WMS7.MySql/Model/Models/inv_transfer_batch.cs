/*
 * Maps one row of inv_transfer_batch for Entity Framework Core, keyed by TRANSFER_BATCH_ID. The
 * row carries the batch's external ids, FROM_ERP_LOC and TO_ERP_LOC, and its mode, type, reason
 * and origin codes. It also holds an integer status, three nullable quantity totals (total,
 * allocated, confirmed) and an optional batch date.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.MySql.Model.Models
{
    /// <summary>The table inv_transfer_batch: a batch of inventory transfers and its totals.</summary>
    [PrimaryKey(nameof(TRANSFER_BATCH_ID))]
    [Table("inv_transfer_batch")]
    public partial class inv_transfer_batch
    {
        public string TRANSFER_BATCH_ID { get; set; }
        public string OMS_TRANSFER_ID { get; set; }
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public string EXTERNAL_TRANSFER_ID2 { get; set; }
        public string FROM_ERP_LOC { get; set; }
        public string TO_ERP_LOC { get; set; }
        public string TRANSFER_BATCH_MODE_SC { get; set; }
        public string TRANSFER_BATCH_TYPE_SC { get; set; }
        public string TRANSFER_BATCH_REASON_SC { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string INV_TRANSFER_BATCH_OPERATION_FLOW { get; set; }
        /// <summary>
        /// Unlike the string _SC codes beside it, the status is stored as an int.
        /// </summary>
        public int TRANSFER_BATCH_STATUS_SC { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_BATCH_CONFIRM_QTY { get; set; }
        public DateTime? TRANSFER_BATCH_DATE { get; set; }
    }
}
