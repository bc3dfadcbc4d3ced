/*
 * Maps destination_loc_rule rows keyed by DESTINATION_LOC_RULE_ID. Every column is a string,
 * IS_ACTIVE included.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table destination_loc_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DESTINATION_LOC_RULE_ID))]
    [Table("destination_loc_rule")]
    public partial class destination_loc_rule
    {
        /// <summary>
        /// Matched by string against destination_loc_rule_detail.DESTINATION_LOC_RULE_ID; no
        /// navigation on this class links the two tables.
        /// </summary>
        public string DESTINATION_LOC_RULE_ID { get; set; }
        public string DESTINATION_LOC_RULE_NAME { get; set; }
        public string DESTINATION_LOC_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TASK_SOURCE { get; set; }
    }
}
