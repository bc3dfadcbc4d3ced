/*
 * Maps each row of shipping_preallocate_detail to one object through Entity Framework Core. The
 * key is the pair PREALLOCATE_ID and LINE_ID, so one PREALLOCATE_ID can own many lines, and two
 * objects with the same pair count as the same row to the context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_preallocate_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PREALLOCATE_ID), nameof(LINE_ID))]
    [Table("shipping_preallocate_detail")]
    public partial class shipping_preallocate_detail
    {
        public string EA_UOM_ID { get; set; }
        public string IS_GENERATED_TASK { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID is the second part of the key and a non-nullable decimal, so it is 0 on a new
        /// object until set; two new lines under one PREALLOCATE_ID both left at 0 would clash when
        /// added to the context.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PREALLOCATED_QTY { get; set; }
        public int PREALLOCATED_STATUS_SC { get; set; }
        public string PREALLOCATE_ID { get; set; }
        public string PREALLOCATE_LEVEL_SC { get; set; }
        public int RULE_TYPE_SC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SPDL_UDF1 { get; set; }
        public string SPDL_UDF2 { get; set; }
        public string SPDL_UDF3 { get; set; }
        public string SPDL_UDF4 { get; set; }
        public string SPDL_UDF5 { get; set; }
        public string UOM_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
