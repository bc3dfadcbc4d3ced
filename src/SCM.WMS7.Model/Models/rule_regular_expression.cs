/*
 * Maps each rule_regular_expression row to an EF Core entity keyed by GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rule_regular_expression: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("rule_regular_expression")]
    public partial class rule_regular_expression
    {
        public string FIELD_NAME { get; set; }
        public string FROM_TABLE { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// LINE_ID is nullable here and not part of the key. SEQ_NO beside it is required and is 0
        /// in a new instance.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string REGULAR_EXPRESSION { get; set; }
        public string RULE_ID { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
