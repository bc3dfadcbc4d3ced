/*
 * Maps the lines of a SKU mutex rule keyed by GUID. Each line carries two class ids, freight,
 * temperature and feature codes, a SKU_MUTEX_TYPE, a count and an IS_ACTIVE string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_mutex_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sku_mutex_rule_detail")]
    public partial class sku_mutex_rule_detail
    {
        public string CONSTRAINT_ID { get; set; }
        public string FREIGHT_CLASS_SC { get; set; }
        public string GUID { get; set; }
        public string LIEF_CYCLE { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// MAX_SKU_MUTEX_COUNT is a non-nullable int, so a new line holds 0 until it is set, and a
        /// NULL in the column fails when the row is read.
        /// </summary>
        public int MAX_SKU_MUTEX_COUNT { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_MUTEX_RULE_ID { get; set; }
        public string SKU_MUTEX_TYPE { get; set; }
        public string TEMPERATURE_PSC { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
