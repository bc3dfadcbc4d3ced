/*
 * Maps bom_detail rows through EF Core. The key is BOM_ID with COMPONENT_SKU_ID, so one BOM lists
 * each component SKU at most once; LINE_ID and SEQ_NO are ordinary columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table bom_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BOM_ID), nameof(COMPONENT_SKU_ID))]
    [Table("bom_detail")]
    public partial class bom_detail
    {
        public string BOM_ID { get; set; }
        /// <summary>
        /// BOM_QTY, DIFF_RATE and SCRAP_RATE are required decimals, so a new line carries 0 for
        /// each until they are set.
        /// </summary>
        public decimal BOM_QTY { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
        public string COMPONENT_SKU_NAME { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal DIFF_RATE { get; set; }
        public string IS_CHECK_COMPLETE_SET { get; set; }
        public string IS_INHERIT_LOT { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_NO { get; set; }
        public string OWNER_ID { get; set; }
        public decimal SCRAP_RATE { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string TAG_NO { get; set; }
    }
}
