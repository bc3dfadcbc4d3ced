/*
 * Holds header rows of the inv_move table for EF Core, one row per MOVE_ID. The columns cover
 * status, assignment and confirmation by whom and when, reasons, UDF columns and totals. Its lines
 * sit in inv_move_detail rows that share the same MOVE_ID, but no navigation links the two here,
 * so loading one never loads the other. The partial class holds no logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_move: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MOVE_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.InvMoveQueryDTO))]
    [Table("inv_move")]
    public partial class inv_move
    {
        public DateTime? CREATED_DATE { get; set; }
        public string DEST_WH_GID { get; set; }
        public string EXTERNAL_MOVE_ID { get; set; }
        public string EXTERNAL_MOVE_ID2 { get; set; }
        public string IS_ALLOCATE_HOLD_TO_LOC { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_GENERATE_DEVICE_TASK { get; set; }
        public string MOVE_ASSIGN_BY { get; set; }
        public DateTime? MOVE_ASSIGN_DATE { get; set; }
        public string MOVE_CONFIRM_BY { get; set; }
        public DateTime? MOVE_CONFIRM_DATE { get; set; }
        public DateTime? MOVE_DATE { get; set; }
        /// <summary>
        /// The single key; it must be set before adding, since EF Core does not generate string
        /// keys by convention.
        /// </summary>
        public string MOVE_ID { get; set; }
        public string MOVE_MODE_SC { get; set; }
        public string MOVE_REASON_SC { get; set; }
        public string MOVE_REMARK { get; set; }
        /// <summary>
        /// Non-nullable int, so a new object writes 0 unless set; the totals below are nullable and
        /// stay null until assigned.
        /// </summary>
        public int MOVE_STATUS_SC { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        public string MOVE_UDF1 { get; set; }
        public string MOVE_UDF10 { get; set; }
        public string MOVE_UDF2 { get; set; }
        public string MOVE_UDF3 { get; set; }
        public string MOVE_UDF9 { get; set; }
        public string ORDER_CLOSE_REASON { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_CONTROL { get; set; }
        public string SERVICE_TYPE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SOURCE_WH_GID { get; set; }
        public decimal? TOTAL_CONFIRM_QTY { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_MOVE_QTY { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string WH_ID { get; set; }
    }
}
