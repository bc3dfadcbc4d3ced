/*
 * Maps personnel_manage rows keyed by PERSONNEL_ID, linking a person to a warehouse, a position
 * and a work group through string columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table personnel_manage: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PERSONNEL_ID))]
    [Table("personnel_manage")]
    public partial class personnel_manage
    {
        /// <summary>
        /// The flags are plain strings, so a test must match the exact stored text. A null flag
        /// fails any equality test against a non-null string.
        /// </summary>
        public string IS_ALLOW_REPEAT_DISPATCH { get; set; }
        public string IS_WORKING { get; set; }
        public string PERSONNEL_ID { get; set; }
        public string POSITION { get; set; }
        public string TALLYMAN { get; set; }
        public string WH_ID { get; set; }
        public string WORK_GROUP_ID { get; set; }
        public string WORK_GROUP_NAME { get; set; }
    }
}
