/*
 * Maps rows of serial_rule_inv_transfer_type through Entity Framework Core, keyed by RULE_ID plus
 * LINE_ID, both set by the caller. Each row pairs a FROM_SKU_PROPERTY with a TO_SKU_PROPERTY.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table serial_rule_inv_transfer_type: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RULE_ID), nameof(LINE_ID))]
    [Table("serial_rule_inv_transfer_type")]
    public partial class serial_rule_inv_transfer_type
    {
        public string FROM_SKU_PROPERTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string RULE_ID { get; set; }
        public string TO_SKU_PROPERTY { get; set; }
    }
}
