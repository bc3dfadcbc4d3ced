/*
 * Maps the v_stockup_detail_merge view for EF Core queries only. Each row gives an order's SKU and
 * location with pack, stockup and target stockup quantities plus a target LPN.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_stockup_detail_merge: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_stockup_detail_merge")]
    public partial class v_stockup_detail_merge
    {
        /// <summary>
        /// GUID is mapped as a string, not System.Guid, so comparisons on it are text comparisons.
        /// </summary>
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        /// <summary>
        /// STOCKUP_QTY and TO_STOCKUP_QTY are both nullable, so comparing them yields false
        /// whenever either is null.
        /// </summary>
        public decimal? STOCKUP_QTY { get; set; }
        public string TO_LPN_ID { get; set; }
        public decimal? TO_STOCKUP_QTY { get; set; }
    }
}
