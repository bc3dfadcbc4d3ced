/*
 * Maps rows of the work_shift table to objects keyed by WORK_SHIFT_ID. Start and end times are
 * held as strings, so no time type is read or checked by this mapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table work_shift: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WORK_SHIFT_ID))]
    [Table("work_shift")]
    public partial class work_shift
    {
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// This is text, so ordering or comparing shift times compares characters unless the caller
        /// parses them first.
        /// </summary>
        public string WORK_SHIFT_END_TIME { get; set; }
        public string WORK_SHIFT_ID { get; set; }
        public string WORK_SHIFT_NAME { get; set; }
        public string WORK_SHIFT_START_TIME { get; set; }
    }
}
