/*
 * Maps rows of multi_platform as an EF Core keyless type, so rows can be queried but are never
 * tracked, and SaveChanges never inserts, updates or deletes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table multi_platform: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("multi_platform")]
    public partial class multi_platform
    {
        public string CARRIER_ID { get; set; }
        public string CUSTOMIZE_URL { get; set; }
        public decimal EXECUTION_ORDER { get; set; }
        public string EXPRESS_INTERFACE { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// This LINE_ID is nullable and is not part of any key, so a row may lack it.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string ORDER_SOURCE { get; set; }
        public string PRINTING_URL { get; set; }
    }
}
