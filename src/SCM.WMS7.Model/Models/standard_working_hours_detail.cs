/*
 * Maps the standard_working_hours_detail table for Entity Framework Core with GUID as the key.
 * WSWH_ID and LINE_ID are plain columns outside the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table standard_working_hours_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("standard_working_hours_detail")]
    public partial class standard_working_hours_detail
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// This column is nullable, so a line can hold no hours at all, which is not the same as 0.
        /// </summary>
        public decimal? WORKING_HOURS { get; set; }
        public string WSWH_ID { get; set; }
    }
}
