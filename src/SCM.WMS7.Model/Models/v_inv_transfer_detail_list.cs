/*
 * Reads rows of the v_inv_transfer_detail_list view as keyless, untracked objects. Each row is one
 * transfer line with its source location and lot, SKU and quantities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_inv_transfer_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_inv_transfer_detail_list")]
    public partial class v_inv_transfer_detail_list
    {
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public string FROM_KEY_LOT { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LOT { get; set; }
        public decimal LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// The requested, allocated and confirmed quantities are all non-nullable, so arithmetic
        /// between them needs no null checks; a NULL in the view fails the load instead.
        /// </summary>
        public decimal TRANSFER_ALLOCATED_QTY { get; set; }
        public decimal TRANSFER_CONFIRM_QTY { get; set; }
        public string TRANSFER_ID { get; set; }
        public decimal TRANSFER_QTY { get; set; }
        /// <summary>
        /// A non-nullable int status code for the transfer.
        /// </summary>
        public int TRANSFER_STATUS_SC { get; set; }
    }
}
