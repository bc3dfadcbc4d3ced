/*
 * Reads rows of the v_billing_rate_detail view as keyless, untracked objects: one priced line of a
 * rate with its validity dates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_billing_rate_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_billing_rate_detail")]
    public partial class v_billing_rate_detail
    {
        public DateTime? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRATION_DATE { get; set; }
        /// <summary>
        /// Nullable decimal, so a row is not guaranteed to carry a line number.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public decimal? PRICE { get; set; }
        public string RATE_ID { get; set; }
        public string RATE_NAME { get; set; }
    }
}
