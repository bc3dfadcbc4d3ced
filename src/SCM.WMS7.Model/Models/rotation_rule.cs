/*
 * Maps each rotation_rule row to an EF Core entity keyed by ROTATION_RULE_ID alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rotation_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROTATION_RULE_ID))]
    [Table("rotation_rule")]
    public partial class rotation_rule
    {
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// IS_DEFAULT is plain text, like the other IS_ columns. Nothing here limits how many rules
        /// in a warehouse carry it.
        /// </summary>
        public string IS_DEFAULT { get; set; }
        public string IS_INV_GROUP { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string ROTATION_RULE_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
