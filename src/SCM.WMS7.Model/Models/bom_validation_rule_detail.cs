/*
 * Maps bom_validation_rule_detail rows through EF Core, keyed by GUID rather than by
 * BOM_VALIDATION_RULE_ID with LINE_ID, so nothing at this level stops two lines of one rule from
 * sharing a LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table bom_validation_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("bom_validation_rule_detail")]
    public partial class bom_validation_rule_detail
    {
        public string BOM_VALIDATION_RULE_ID { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        /// <summary>
        /// The shortage handling, method, module and step are all stored as free strings.
        /// </summary>
        public string SHORT_HANDLING_METHOD { get; set; }
        public string BOM_VALIDATION_METHOD { get; set; }
        public string BOM_VALIDATION_MODULE { get; set; }
        public string BOM_VALIDATION_STEP { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
