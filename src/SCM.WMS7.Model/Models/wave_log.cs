/*
 * Maps rows of the wave_log table to objects. Unlike its neighbours, it declares no key through an
 * attribute. Its two counts are non-nullable decimals, so a new object that never sets them saves
 * 0 rather than leaving them empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_log: the columns the service layer reads and writes.</summary>
    [Table("wave_log")]
    public partial class wave_log
    {
        public string TRANSACTION_ID { get; set; }
        public DateTime? WAVE_EXECUTE_DATE { get; set; }
        public decimal WAVE_GEN_ORDER_COUNT { get; set; }
        public string WAVE_IDENTITY { get; set; }
        /// <summary>
        /// This is a whole count held as a decimal, so a query that found 3 orders stores and reads
        /// back 3m, not an int.
        /// </summary>
        public decimal WAVE_QUERY_ORDER_COUNT { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string WAVE_TEMPLATE_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
