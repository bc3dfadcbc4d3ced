/*
 * Gives EF Core a row shape for the inv_filter_component table, keyed by COMPONENT_ID alone; every
 * column is a string except RECEIPT_STATUS_SC, and the partial class holds no logic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_filter_component: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(COMPONENT_ID))]
    [Table("inv_filter_component")]
    public partial class inv_filter_component
    {
        public string AREA_ID { get; set; }
        /// <summary>
        /// EF Core does not generate a string key by convention, so this must be set before the row
        /// is added.
        /// </summary>
        public string COMPONENT_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string FILTER_LIMIT { get; set; }
        public string FORCED_MATCHING { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_CATEGORY_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_INV_STATUS { get; set; }
        public string LPN_STATUS { get; set; }
        public string LPN_TYPE_SC { get; set; }
        public string PASSAGE_ID { get; set; }
        public string PASSAGE_STATUS { get; set; }
        public string PROHIBIT_LOC { get; set; }
        /// <summary>
        /// As a non-nullable int, this reads 0 on a new object and is written as 0 unless set.
        /// </summary>
        public int RECEIPT_STATUS_SC { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string SKU_COUNT_CHECK_DIMENSION { get; set; }
        public string ZONE_ID { get; set; }
    }
}
