/*
 * Maps terminal_operate_record rows for EF Core, keyed by the string GUID. Each row holds one
 * scan: SCAN_ITEM, SCAN_VALUE and an optional SCAN_TIME, along with OPERATED_BY and ORDER_NUMBER.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table terminal_operate_record: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("terminal_operate_record")]
    public partial class terminal_operate_record
    {
        public string END_SIGN { get; set; }
        public string FUNCTION_NAME { get; set; }
        public string GUID { get; set; }
        public string IS_STATISTICS { get; set; }
        public string LABEL { get; set; }
        public string MODEL_NAME { get; set; }
        public string OPERATED_BY { get; set; }
        public string ORDER_NUMBER { get; set; }
        public string OWNER_ID { get; set; }
        public string SCAN_ITEM { get; set; }
        /// <summary>
        /// Nullable, so a record may carry no scan time, and any ordering or date arithmetic on it
        /// must allow for null.
        /// </summary>
        public DateTime? SCAN_TIME { get; set; }
        public string SCAN_VALUE { get; set; }
        public string START_SIGN { get; set; }
    }
}
