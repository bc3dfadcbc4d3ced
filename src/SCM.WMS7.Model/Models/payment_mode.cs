/*
 * Maps payment_mode rows keyed by the string PAYMENT_MODE_ID. Every row also carries a WH_ID
 * column and audit columns for who created and last changed it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table payment_mode: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PAYMENT_MODE_ID))]
    [Table("payment_mode")]
    public partial class payment_mode
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CREDENCE_DATE_FIELD { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string PAYMENT_MODE { get; set; }
        /// <summary>
        /// EF Core generates key values by convention only for integer and Guid keys, not strings,
        /// so this id must be set before the row is added.
        /// </summary>
        public string PAYMENT_MODE_ID { get; set; }
        public string STANDARD_PAYMENT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
