/*
 * Reads rows of the v_lpn_detail view as keyless, untracked objects, linking an LPN to its owner,
 * SKU, receipt, shipping order and lot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_lpn_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_lpn_detail")]
    public partial class v_lpn_detail
    {
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_EXTERNAL_ID { get; set; }
        public string SAP_LOT_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// Stored beside LPN_ID as a separate string column; this class does not relate the two.
        /// </summary>
        public string TO_LPN_ID { get; set; }
    }
}
