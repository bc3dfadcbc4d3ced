/*
 * Maps billing_rate_filter rows through EF Core, keyed by RATE_ID with LINE_ID, using the same
 * condition columns as billing_rate_data_filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_rate_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RATE_ID), nameof(LINE_ID))]
    [Table("billing_rate_filter")]
    public partial class billing_rate_filter
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        /// <summary>
        /// LINE_ID is an int here but a decimal in billing_rate_data_filter, so values copied
        /// between the two need a conversion.
        /// </summary>
        public int LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public string RATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
