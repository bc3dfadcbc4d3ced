/*
 * Maps each palletized_rule row to an object keyed by the string PALLETIZED_RULE_ID. All five
 * columns are strings, so a NULL in any of them reads back as a null reference and does not throw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table palletized_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PALLETIZED_RULE_ID))]
    [Table("palletized_rule")]
    public partial class palletized_rule
    {
        public string IS_HANDLE_MANTISSA { get; set; }
        public string PALLETIZED_FIELD_SC { get; set; }
        public string PALLETIZED_MODE_SC { get; set; }
        public string PALLETIZED_RULE_ID { get; set; }
        public string SKU_UDF { get; set; }
    }
}
