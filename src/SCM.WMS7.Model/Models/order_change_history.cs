/*
 * Maps order_change_history, one row per GUID, which records an order's module, source line count
 * and status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table order_change_history: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("order_change_history")]
    public partial class order_change_history
    {
        public string GUID { get; set; }
        public string MODULE { get; set; }
        public string ORDER_ID { get; set; }
        public decimal SOURCE_LINE_COUNT { get; set; }
        /// <summary>
        /// STATUS is a non-nullable int, so a row saved without setting it stores 0.
        /// </summary>
        public int STATUS { get; set; }
        public string WH_ID { get; set; }
    }
}
