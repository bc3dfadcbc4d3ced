/*
 * Maps purchase_contract rows keyed by CGHTQDID. The row tracks purchase, appointment and current
 * send quantities, an appointment status, a closed flag, and delivery and update times.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table purchase_contract: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CGHTQDID))]
    [Table("purchase_contract")]
    public partial class purchase_contract
    {
        /// <summary>
        /// The quantities and the status are non-nullable, so a NULL in any of them throws on read.
        /// </summary>
        public decimal APPOINTMENT_QTY { get; set; }
        public int APPOINTMENT_STATUS { get; set; }
        public string CGHTQDID { get; set; }
        public decimal CURRENT_SEND_QTY { get; set; }
        public DateTime? DELIVERED_DATE { get; set; }
        public string IS_CLOSED { get; set; }
        public decimal PURCHASE_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
