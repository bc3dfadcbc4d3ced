/*
 * Maps tt_transfer_order rows for EF Core under the string key TRANSFER_ORDER_ID.
 * tt_transfer_order_detail rows use this column as the first part of their key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_transfer_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TRANSFER_ORDER_ID))]
    [Table("tt_transfer_order")]
    public partial class tt_transfer_order
    {
        public string APPROVER { get; set; }
        /// <summary>
        /// Nullable, so a row may hold an APPROVER with no time, or neither.
        /// </summary>
        public DateTime? APPROVER_TIME { get; set; }
        public string TRANSFER_IN_COMPANY { get; set; }
        public string TRANSFER_IN_DEPARTMENT { get; set; }
        public string TRANSFER_ORDER_ID { get; set; }
        public string TRANSFER_OUT_COMPANY { get; set; }
        public string TRANSFER_STATUS_SC { get; set; }
    }
}
