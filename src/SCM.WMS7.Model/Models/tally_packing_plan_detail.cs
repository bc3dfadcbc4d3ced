/*
 * Maps the tally_packing_plan_detail table for Entity Framework Core with GUID as the key.
 * PACKING_PLAN_GUID matches the name of the tally_work_packing_plan key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tally_packing_plan_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tally_packing_plan_detail")]
    public partial class tally_packing_plan_detail
    {
        public string CASE_ID { get; set; }
        public string CHILD_CASE_ID { get; set; }
        public string CHILD_CASE_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// EA_UOM_ID and UOM_ID are separate columns, each set on its own.
        /// </summary>
        public string EA_UOM_ID { get; set; }
        public string GUID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string PACKING_PLAN_GUID { get; set; }
        /// <summary>
        /// Non-nullable here, so it is 0 when unset. By contrast, TALLY_QTY and the PACKING_QTY of
        /// tally_packing_actual_detail are nullable.
        /// </summary>
        public decimal PACKING_QTY { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? TALLY_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WORK_ORDER_ID { get; set; }
    }
}
