/*
 * Maps the location_converge_rule_detail table keyed by GUID, so LOC_CONVERGE_RULE_ID and LINE_ID
 * may repeat across rows. The two status columns are int? and OVER_LIMIT_PERCENTAGE is decimal?,
 * so all of them can stay NULL, and no range is checked on the percentage here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_converge_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("location_converge_rule_detail")]
    public partial class location_converge_rule_detail
    {
        public int? ASSIGN_AFTER_STATUS { get; set; }
        public string ASSIGN_DIMENSION { get; set; }
        public string CUSTOMER_CONSTRAINT_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC_CONVERGE_LIMIT { get; set; }
        public string LOC_CONVERGE_RULE_ID { get; set; }
        public int? LOC_CONVERGE_STATUS { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public decimal? OVER_LIMIT_PERCENTAGE { get; set; }
    }
}
