/*
 * Maps the header of an outbound analysis keyed by SKU_OUTBOUND_ANALYSIS_ID. Its rows in
 * sku_outbound_analysis_detail and sku_outbound_analysis_status carry the same id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_outbound_analysis: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_OUTBOUND_ANALYSIS_ID))]
    [Table("sku_outbound_analysis")]
    public partial class sku_outbound_analysis
    {
        public string AREA_ID { get; set; }
        public DateTime? EXECUTE_TIME { get; set; }
        public string INBOUND_TIME_RANGE { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string PICK_TIME_RANGE { get; set; }
        public string REVIEWED_BY { get; set; }
        public DateTime? REVIEWED_DATE { get; set; }
        public string SKU_OUTBOUND_ANALYSIS_ID { get; set; }
        /// <summary>
        /// STATUS is a non-nullable int, so a new header holds 0 until a status is assigned.
        /// </summary>
        public int STATUS { get; set; }
        public string ZONE_ID { get; set; }
    }
}
