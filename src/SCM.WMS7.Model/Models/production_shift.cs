/*
 * Maps production_shift rows keyed by PRODUCTION_SHIFT_ID, with a name, a spare string column and
 * an estimated head count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table production_shift: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRODUCTION_SHIFT_ID))]
    [Table("production_shift")]
    public partial class production_shift
    {
        /// <summary>
        /// A nullable decimal, so a shift with no stored estimate reads as null and not as zero.
        /// </summary>
        public decimal? ESTIMATED_PEOPLE_QTY { get; set; }
        public string PRODUCTION_SHIFT_ID { get; set; }
        public string PRODUCTION_SHIFT_NAME { get; set; }
        public string PRODUCTION_SHIFT_UDF1 { get; set; }
    }
}
