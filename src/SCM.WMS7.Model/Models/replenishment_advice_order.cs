/*
 * Entity Framework Core maps this class onto replenishment_advice_order keyed by
 * REPLENISHMENT_ADVICE_ID; replenishment_advice_order_detail uses the same REPLENISHMENT_ADVICE_ID
 * as the first part of its key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table replenishment_advice_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(REPLENISHMENT_ADVICE_ID))]
    [Table("replenishment_advice_order")]
    public partial class replenishment_advice_order
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string MOVE_MODE_SC { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string REPLENISHMENT_ADVICE_ID { get; set; }
        public string REPLENISHMENT_ADVICE_STATUS { get; set; }
        /// <summary>
        /// TOTAL_CONFIRM_QTY and TOTAL_MOVE_QTY are non-nullable decimals, stored as 0 when unset;
        /// nothing in this class recomputes them from detail lines.
        /// </summary>
        public decimal TOTAL_CONFIRM_QTY { get; set; }
        public decimal TOTAL_MOVE_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
