/*
 * Maps inv_transfer through EF Core, one row per TRANSFER_ID, holding order-level data: owner,
 * status, mode, type, reason, review and confirm stamps, and two quantity totals. The
 * EfEntityToDtoMapping attribute pairs the entity with InvTransferQueryDTO. TRANSFER_ID is also
 * the column that inv_transfer_detail rows carry as the first part of their key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_transfer: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TRANSFER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.InvTransferQueryDTO))]
    [Table("inv_transfer")]
    public partial class inv_transfer
    {
        public string ORDER_CLOSE_REASON { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public string EXTERNAL_TRANSFER_ID2 { get; set; }
        public string INV_PS_GUID { get; set; }
        public string INV_TRANSFER_OPERATION_FLOW { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string OMS_TRANSFER_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string REVIEWED_BY { get; set; }
        public DateTime? REVIEWED_DATE { get; set; }
        public string SERVICE_TYPE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// TOTAL_CONFIRM_QTY and TOTAL_TRANSFER_QTY are nullable, and nothing here computes them
        /// from the detail rows. They read null until something writes them.
        /// </summary>
        public decimal? TOTAL_CONFIRM_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_QTY { get; set; }
        public string TRANSFER_CONFIRM_BY { get; set; }
        public DateTime? TRANSFER_CONFIRM_DATE { get; set; }
        public DateTime? TRANSFER_DATE { get; set; }
        public string TRANSFER_ID { get; set; }
        public string TRANSFER_MODE_SC { get; set; }
        public string TRANSFER_REASON_DESCR { get; set; }
        public string TRANSFER_REASON_SC { get; set; }
        /// <summary>
        /// Non-null int, so a new object starts at 0 and an insert writes 0 unless it is set.
        /// </summary>
        public int TRANSFER_STATUS_SC { get; set; }
        public string TRANSFER_TYPE_SC { get; set; }
        public string TR_REMARK { get; set; }
        public string TR_UDF1 { get; set; }
        public string TR_UDF10 { get; set; }
        public string TR_UDF2 { get; set; }
        public string TR_UDF3 { get; set; }
        public string TR_UDF6 { get; set; }
        public string TR_UDF9 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
