/*
 * Maps data_insulate rows keyed by DI_ID, with each row holding user, role, module and
 * equipment-type columns as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table data_insulate: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DI_ID))]
    [Table("data_insulate")]
    public partial class data_insulate
    {
        /// <summary>
        /// The same column appears as data_insulate_rule.DI_ID. No navigation ties the two tables,
        /// so related rules are found by matching this string.
        /// </summary>
        public string DI_ID { get; set; }
        public string EQUIPMENT_TYPE { get; set; }
        public string MODULE_NAME { get; set; }
        public string ROLE_ID { get; set; }
        public string ROLE_NAME { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
