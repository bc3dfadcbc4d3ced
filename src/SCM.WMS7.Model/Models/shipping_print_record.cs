/*
 * Maps shipping_print_record, with SHIPPING_ORDER_ID alone as the key, so each shipping order has
 * at most one print record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_print_record: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID))]
    [Table("shipping_print_record")]
    public partial class shipping_print_record
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// Both print counts are non-nullable decimals, so a new record starts each at 0 rather
        /// than null.
        /// </summary>
        public decimal PRINT_ORDER_COUNT { get; set; }
        public string PRINT_RECORD_HISTORY { get; set; }
        public decimal PRINT_WAYBILL_COUNT { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
