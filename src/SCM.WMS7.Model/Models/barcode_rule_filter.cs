/*
 * Maps barcode_rule_filter rows keyed by BARCODE_RULE_ID with LINE_ID. Each row holds an OPERATOR
 * and a FILTER_VALUE, with SEQ_NO giving their order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table barcode_rule_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BARCODE_RULE_ID), nameof(LINE_ID))]
    [Table("barcode_rule_filter")]
    public partial class barcode_rule_filter
    {
        public string BARCODE_RULE_ID { get; set; }
        public string FILTER_VALUE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        /// <summary>
        /// Non-nullable and outside the key, so it reads 0 when unset and may repeat.
        /// </summary>
        public decimal SEQ_NO { get; set; }
    }
}
