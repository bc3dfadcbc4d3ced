/*
 * Maps the tally_packing_actual_detail table for Entity Framework Core with GUID as the key.
 * PACKING_PLAN_GUID and PACKING_DETAIL_GUID hold text whose names match the GUID keys of
 * tally_work_packing_plan and tally_packing_plan_detail, and WORK_ORDER_ID matches the work order
 * key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tally_packing_actual_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tally_packing_actual_detail")]
    public partial class tally_packing_actual_detail
    {
        public string CASE_ID { get; set; }
        public string CHILD_CASE_ID { get; set; }
        public string CHILD_CASE_TYPE { get; set; }
        public string GUID { get; set; }
        public string IS_REVIEW { get; set; }
        public string NINE_CODE { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string PACKING_DETAIL_GUID { get; set; }
        public string PACKING_PLAN_GUID { get; set; }
        /// <summary>
        /// PACKING_QTY and REVIEW_QTY are both nullable, so null (nothing recorded) is kept
        /// distinct from 0.
        /// </summary>
        public decimal? PACKING_QTY { get; set; }
        public string PICK_ID { get; set; }
        public string PKG_NO { get; set; }
        public decimal? REVIEW_QTY { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WORK_ORDER_ID { get; set; }
    }
}
