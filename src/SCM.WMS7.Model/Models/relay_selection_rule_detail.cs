/*
 * Entity Framework Core maps this class onto relay_selection_rule_detail keyed by GUID; unlike
 * relay_rule_set_detail, its LINE_ID and SORT_ID are nullable and it has no IS_ACTIVE column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table relay_selection_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("relay_selection_rule_detail")]
    public partial class relay_selection_rule_detail
    {
        public string AREA_ID { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RELAY_SELECTION_ID { get; set; }
        public decimal? SORT_ID { get; set; }
    }
}
