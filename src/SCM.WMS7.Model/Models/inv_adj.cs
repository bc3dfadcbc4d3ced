/*
 * Maps each inventory adjustment header to one row of the inv_adj table through EF Core, keyed by
 * ADJ_ID alone, so an id cannot repeat in another warehouse or for another owner; the
 * EfEntityToDtoMapping attribute pairs the entity with InvAdjQueryDTO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_adj: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ADJ_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.InvAdjQueryDTO))]
    [Table("inv_adj")]
    public partial class inv_adj
    {
        public string ADJ_CONFIRM_BY { get; set; }
        public DateTime? ADJ_CONFIRM_DATE { get; set; }
        public DateTime? ADJ_DATE { get; set; }
        /// <summary>
        /// By EF Core convention a string key gets no generated value, so ADJ_ID must be set before
        /// the row is added, and a null key stops the object from being tracked.
        /// </summary>
        public string ADJ_ID { get; set; }
        public string ADJ_REASON_SC { get; set; }
        /// <summary>
        /// Non-nullable int, so a new header holds status 0 until set, and a NULL in the column
        /// cannot be read into it.
        /// </summary>
        public int ADJ_STATUS_SC { get; set; }
        public string ADJ_TYPE { get; set; }
        public string ADJ_UDF10 { get; set; }
        public string CREATED_BY { get; set; }
        public string DIFF_REASON { get; set; }
        public string EXTERNAL_MOVE_ID { get; set; }
        public string EXTERNAL_MOVE_ID2 { get; set; }
        public string INV_COUNT_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_REVIEWED { get; set; }
        public string OWNER_ID { get; set; }
        public string REVIEWED_BY { get; set; }
        public DateTime? REVIEWED_DATE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? TOTAL_ADJ_QTY { get; set; }
        /// <summary>
        /// Unlike TOTAL_ADJ_QTY and VARIANCE_SUM, this total cannot hold null, so a row with NULL
        /// here fails to load.
        /// </summary>
        public decimal TOTAL_CONFIRM_QTY { get; set; }
        public decimal TOTAL_SKU_CLASS_COUNT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VARIANCE_SUM { get; set; }
        public string WH_ID { get; set; }
    }
}
