/*
 * Maps carton_rule_detail rows for EF Core with a three-part key: CARTON_RULE_ID, then CARTON_ID,
 * then LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table carton_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARTON_RULE_ID), nameof(CARTON_ID), nameof(LINE_ID))]
    [Table("carton_rule_detail")]
    public partial class carton_rule_detail
    {
        public string CARTON_ID { get; set; }
        public string CARTON_RULE_ID { get; set; }
        public string CONSTRAINTS_ID { get; set; }
        /// <summary>
        /// Last key part. DbSet.Find follows the order in the attribute, for example Find(ruleId,
        /// cartonId, 1m), even though CARTON_ID is declared first among the properties.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string FREIGHT_CLASS_SC { get; set; }
        public string LIEF_CYCLE { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_GROUP1 { get; set; }
        public string SKU_ID { get; set; }
        public string TEMPERATURE_PSC { get; set; }
    }
}
