/*
 * Maps the maintenance_tracking table for EF Core, one row per TRACKING_ID, with party, routing
 * and order reference columns as strings. An EfEntityToDtoMapping attribute names
 * MaintenanceTrackingQueryDTO as the type paired with it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table maintenance_tracking: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TRACKING_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.MaintenanceTrackingQueryDTO))]
    [Table("maintenance_tracking")]
    public partial class maintenance_tracking
    {
        public string ADDRESSEE_ADDRESS { get; set; }
        public string ADDRESSEE_CONTACT { get; set; }
        public string ADDRESSEE_ID { get; set; }
        public string ADDRESSEE_NAME { get; set; }
        public string ADDRESSEE_PHONE { get; set; }
        public string BORROW_APPLICANT { get; set; }
        /// <summary>
        /// CARRIER_ID, ORIGIN_ID, RECEIPT_ID and SHIPPING_ORDER_ID are plain strings, and no
        /// navigation properties tie them to other entities.
        /// </summary>
        public string CARRIER_ID { get; set; }
        public string DEST_PORT { get; set; }
        public string ORIGIN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RESPONSIBLE_PARTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SRC_PORT { get; set; }
        public string TRACKING_ID { get; set; }
        /// <summary>
        /// TRACKING_STATUS_SC is a non-nullable int and is 0 on a new row, while TRACKING_TYPE_SC
        /// is stored as a string.
        /// </summary>
        public int TRACKING_STATUS_SC { get; set; }
        public string TRACKING_TYPE_SC { get; set; }
        /// <summary>
        /// TRANSPORT_MODE_GID and TRANSPORT_MODE_ID are two independent string columns that EF Core
        /// does not keep in step.
        /// </summary>
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
    }
}
