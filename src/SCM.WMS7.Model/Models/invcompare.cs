/*
 * Maps invcompare through EF Core, one row per INV_COUNT_NO, carrying its INVCOUNT_TYPE_SC, two
 * UDF strings and audit stamps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table invcompare: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INV_COUNT_NO))]
    [Table("invcompare")]
    public partial class invcompare
    {
        /// <summary>
        /// Sole key, a string with no generator here, so two rows cannot share a count number.
        /// </summary>
        public string INV_COUNT_NO { get; set; }
        public string INVCOUNT_TYPE_SC { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
