/*
 * Maps the detail lines of a container rule keyed by the pair SKU_CONTAINER_RULE_ID and LINE_ID,
 * so a line number only has to be unique within one rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_container_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_CONTAINER_RULE_ID), nameof(LINE_ID))]
    [Table("sku_container_rule_detail")]
    public partial class sku_container_rule_detail
    {
        public decimal? BOTTOMING_QTY { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public decimal? HEAPPLATE_QTY { get; set; }
        /// <summary>
        /// A new line holds 0 until it is numbered, so two unnumbered lines of one rule would
        /// collide on the key.
        /// </summary>
        public int LINE_ID { get; set; }
        public decimal? MIN_GROUP_SUPPORT_QTY { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
    }
}
