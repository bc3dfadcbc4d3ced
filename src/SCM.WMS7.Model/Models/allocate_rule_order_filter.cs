/*
 * Maps allocate_rule_order_filter rows for EF Core, each named by its GUID string alone.
 * ALLOCATE_RULE_ID and LINE_ID only group the rows and may repeat across many of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table allocate_rule_order_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("allocate_rule_order_filter")]
    public partial class allocate_rule_order_filter
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        /// <summary>
        /// The sole key. The class never fills it, so each new row must get a distinct value before
        /// it is added.
        /// </summary>
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public decimal SEQ_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
