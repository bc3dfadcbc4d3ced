/*
 * Entity Framework Core maps this class onto relay_rule_set_detail keyed by GUID; LINE_ID and
 * SORT_ID are non-nullable decimals that store 0 when unset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table relay_rule_set_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("relay_rule_set_detail")]
    public partial class relay_rule_set_detail
    {
        public string AREA_ID { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string RELAY_RULE_SET_ID { get; set; }
        public decimal SORT_ID { get; set; }
        /// <summary>
        /// A string flag rather than a bool, compared as text.
        /// </summary>
        public string IS_ACTIVE { get; set; }
    }
}
