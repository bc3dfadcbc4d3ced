/*
 * Maps the sorter_rule_detail table for Entity Framework Core with the pair SORTER_RULE_ID and
 * LINE_ID as the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sorter_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SORTER_RULE_ID), nameof(LINE_ID))]
    [Table("sorter_rule_detail")]
    public partial class sorter_rule_detail
    {
        public string CUSTOMER_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string SORTER_RULE_ID { get; set; }
        /// <summary>
        /// SORTING_PORT is a non-nullable decimal, so a row saved without it set stores 0.
        /// </summary>
        public decimal SORTING_PORT { get; set; }
        public string CUSTOMER_NAME { get; set; }
    }
}
