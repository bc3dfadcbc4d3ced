/*
 * Maps the table vas_charge, one header row per VAS_CHARGE_ID, its key. Lines in vas_charge_detail
 * and rows in vas_charge_status carry the same id as a plain column, with no navigation between
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table vas_charge: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VAS_CHARGE_ID))]
    [Table("vas_charge")]
    public partial class vas_charge
    {
        public string BILLING_BUSINESS_TYPE_SC { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string CHARGE_ORDER_ID { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public string CURRENCY_SC { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string RECEIVABLE_TYPE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public DateTime? VAS_BILLING_DATE { get; set; }
        public string VAS_CHARGE_ID { get; set; }
        /// <summary>
        /// VAS_CHARGE_STATUS is a non-nullable decimal, but STATUS on vas_charge_status is an int,
        /// so comparing the two needs a conversion.
        /// </summary>
        public decimal VAS_CHARGE_STATUS { get; set; }
    }
}
