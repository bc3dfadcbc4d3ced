/*
 * Maps the v_shipping_stockup_detail view for EF Core queries only. Each row ties an order line
 * and SKU to a location, its picked and stockup quantities, and its designation and statuses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_stockup_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_stockup_detail")]
    public partial class v_shipping_stockup_detail
    {
        public string CUSTOMER_ID { get; set; }
        public string DESIGNATE_BY { get; set; }
        public string IS_DESIGNATE { get; set; }
        /// <summary>
        /// LINE_ID and ORDER_LINE_ID are nullable here, unlike LINE_ID in
        /// v_shipping_stockup_detail_info, so code joining the two views must handle null.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PICKED_QTY is non-nullable, but STOCKUP_QTY is decimal?. A difference such as PICKED_QTY
        /// - STOCKUP_QTY is therefore null whenever STOCKUP_QTY is null.
        /// </summary>
        public decimal PICKED_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SSD_UDF1 { get; set; }
        public string SSD_UDF3 { get; set; }
        public string SSD_UDF4 { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public int STOCKUP_STATUS_SC { get; set; }
        public string WAVE_ID { get; set; }
    }
}
