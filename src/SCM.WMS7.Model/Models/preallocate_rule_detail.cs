/*
 * Maps preallocate_rule_detail rows keyed by PREALLOCATE_RULE_ID plus LINE_ID, in that key order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table preallocate_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PREALLOCATE_RULE_ID), nameof(LINE_ID))]
    [Table("preallocate_rule_detail")]
    public partial class preallocate_rule_detail
    {
        /// <summary>
        /// The execution sequence is separate from LINE_ID, so ordering by line id need not match
        /// ordering by this value.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_PREALLOCATE_PACK { get; set; }
        /// <summary>
        /// Must be unique within a rule id. Two tracked rows with the same rule id and line id make
        /// EF Core throw.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string PACKAGE_LEVEL_SC { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
