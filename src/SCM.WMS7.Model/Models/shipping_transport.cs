/*
 * Maps shipping_transport, keyed by SHIPPING_ORDER_ID alone, so an order carries at most one set
 * of vehicle, trailer, driver, route, port and terms details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_transport: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID))]
    [Table("shipping_transport")]
    public partial class shipping_transport
    {
        /// <summary>
        /// CONTAINER_QTY is the only non-nullable value column, so a new row stores 0 when it is
        /// not set.
        /// </summary>
        public decimal CONTAINER_QTY { get; set; }
        public string DEST_PORT { get; set; }
        public string DOOR { get; set; }
        public string DRIVER_NAME { get; set; }
        public string INCO_TERMS_SC { get; set; }
        public string PAYMENT_TERM_SC { get; set; }
        public string ROUTE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIP_NAME { get; set; }
        public string SRC_PORT { get; set; }
        public string STOP { get; set; }
        public string TRAILER_NUMBER { get; set; }
        public string TRAILER_OWNER { get; set; }
        /// <summary>
        /// TRANSPORT_MODE_GID and TRANSPORT_MODE_ID are two separate columns, and this class keeps
        /// nothing linking them.
        /// </summary>
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VEHICLE_NUMBER { get; set; }
        public string VOYAGE { get; set; }
    }
}
