/*
 * Maps tt_brinezo_message_parameter_setting rows for EF Core, keyed by GUID. Each row sets a
 * CALL_TYPE, a display period and up to three filter criteria for one USER_ID and production line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_brinezo_message_parameter_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("tt_brinezo_message_parameter_setting")]
    public partial class tt_brinezo_message_parameter_setting
    {
        public string CALL_TYPE { get; set; }
        /// <summary>
        /// A required decimal, so an unset value is written as 0.
        /// </summary>
        public decimal DISPLAY_MESSAGE_TIME_PERIOD { get; set; }
        public string FILTER_CRITERIA1 { get; set; }
        public string FILTER_CRITERIA2 { get; set; }
        public string FILTER_CRITERIA3 { get; set; }
        public string GUID { get; set; }
        public string PRODUCTION_LINE_CODE { get; set; }
        public string USER_ID { get; set; }
    }
}
