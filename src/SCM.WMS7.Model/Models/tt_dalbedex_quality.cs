/*
 * Maps tt_dalbedex_quality rows for EF Core, keyed by QUALITY_ID, a column that
 * tt_dalbedex_quality_detail rows also hold. Each row ties one SKU to a factory, a machine, a
 * team, status codes and optional dates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dalbedex_quality: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(QUALITY_ID))]
    [Table("tt_dalbedex_quality")]
    public partial class tt_dalbedex_quality
    {
        /// <summary>
        /// Every date in this class is nullable, so a row may hold none of them.
        /// </summary>
        public DateTime? END_DATE { get; set; }
        public string FACTORY { get; set; }
        public string MACHINE_NUMBER { get; set; }
        public DateTime? NOTICE_DATE { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string PRODUCTION_TEAM { get; set; }
        public string QUALITY_ID { get; set; }
        public string QUALITY_STATUS_SC { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? START_DATE { get; set; }
        public string Q_UDF1 { get; set; }
        public string Q_UDF3 { get; set; }
    }
}
