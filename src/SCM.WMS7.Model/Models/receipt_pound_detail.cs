/*
 * Entity Framework Core maps this class onto receipt_pound_detail with POUND_ID as the key; the
 * nullable properties take database nulls, while the non-nullable ones always hold a value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_pound_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(POUND_ID))]
    [Table("receipt_pound_detail")]
    public partial class receipt_pound_detail
    {
        public string CASE_ID { get; set; }
        /// <summary>
        /// Unlike POUND_WEIGHT, this decimal cannot be null, so an unset value is saved as 0.
        /// </summary>
        public decimal LAST_POUND_WEIGHT { get; set; }
        public string LPN_ID { get; set; }
        public string POUND_BY { get; set; }
        public decimal? POUND_COUNT { get; set; }
        public DateTime? POUND_DATE { get; set; }
        public string POUND_ID { get; set; }
        public string POUND_REMARK { get; set; }
        public string POUND_STATUS { get; set; }
        public decimal? POUND_WEIGHT { get; set; }
        public string RDL_LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
