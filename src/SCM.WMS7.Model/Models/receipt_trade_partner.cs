/*
 * Entity Framework Core maps this class onto receipt_trade_partner keyed by RECEIPT_ID alone, so
 * there is at most one row per receipt id and the context tracks at most one instance for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_trade_partner: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID))]
    [Table("receipt_trade_partner")]
    public partial class receipt_trade_partner
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// A string, not a bool, so code reading it compares text values.
        /// </summary>
        public string IS_APPOINTMENT { get; set; }
        public string RECEIPT_ID { get; set; }
        public string TRADE_PARTNER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
