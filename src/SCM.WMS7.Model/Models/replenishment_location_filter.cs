/*
 * Entity Framework Core maps this class onto replenishment_location_filter with a composite key of
 * REPLENISHMENT_TEMPLATE_ID then LINE_ID, so each template holds numbered filter lines, each
 * unique within its template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table replenishment_location_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(REPLENISHMENT_TEMPLATE_ID), nameof(LINE_ID))]
    [Table("replenishment_location_filter")]
    public partial class replenishment_location_filter
    {
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string REPLENISHMENT_FILTER_FIELD { get; set; }
        public string REPLENISHMENT_FILTER_TABLE { get; set; }
        /// <summary>
        /// OPERATOR and the filter field, table and value are all plain strings; this class does no
        /// validation of them.
        /// </summary>
        public string REPLENISHMENT_FILTER_VALUE { get; set; }
        public string REPLENISHMENT_GROUP { get; set; }
        public string REPLENISHMENT_LOGIC { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
