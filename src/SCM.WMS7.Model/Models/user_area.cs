/*
 * Maps user_area rows for EF Core with the composite key AREA_ID then USER_ID, so one user can
 * hold many areas but each pair appears only once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table user_area: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(AREA_ID), nameof(USER_ID))]
    [Table("user_area")]
    public partial class user_area
    {
        /// <summary>
        /// Nullable, so a user's areas may have no sequence.
        /// </summary>
        public decimal? AREA_GAIN_SEQ { get; set; }
        public string AREA_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string USER_ID { get; set; }
        public string USER_INFO_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
