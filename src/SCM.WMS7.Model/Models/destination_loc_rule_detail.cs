/*
 * Maps destination_loc_rule_detail rows keyed by GUID, so several rows may share the same
 * DESTINATION_LOC_RULE_ID and LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table destination_loc_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("destination_loc_rule_detail")]
    public partial class destination_loc_rule_detail
    {
        /// <summary>
        /// Each constraint appears twice: once as an _ID column and once as a text column with the
        /// same stem, such as DESTINATION_CONSTRAINTS. The two are independent properties, so
        /// setting one leaves the other unchanged.
        /// </summary>
        public string DESTINATION_CONSTRAINTS_ID { get; set; }
        public string DESTINATION_LOC_RULE_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
        public string TASK_DETAIL_CONSTRAINTS_ID { get; set; }
        public string DESTINATION_CONSTRAINTS { get; set; }
        public string IMPLEMENTATION_METHOD { get; set; }
        public string ORDER_CONSTRAINTS { get; set; }
        public string TASK_DETAIL_CONSTRAINTS { get; set; }
    }
}
