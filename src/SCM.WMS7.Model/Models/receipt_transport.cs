/*
 * Entity Framework Core maps this class onto receipt_transport with RECEIPT_ID as the only key, so
 * each receipt id has at most one row; every property is a string and any of them may hold null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_transport: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID))]
    [Table("receipt_transport")]
    public partial class receipt_transport
    {
        public string DEST_PORT { get; set; }
        public string LOADING_TYPE_SC { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SRC_PORT { get; set; }
        public string TRAILER_NUMBER { get; set; }
        /// <summary>
        /// Stored beside TRANSPORT_MODE_ID as a separate string; nothing in this class keeps the
        /// two in step.
        /// </summary>
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string VEHICLE_NUMBER { get; set; }
        public string WAYBILL_NO { get; set; }
    }
}
