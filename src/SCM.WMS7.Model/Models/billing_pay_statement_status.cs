/*
 * Maps billing_pay_statement_status rows through EF Core; each row is keyed by its own GUID string
 * and is tied to an order only through ORDER_ID and SEQ_NO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_pay_statement_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("billing_pay_statement_status")]
    public partial class billing_pay_statement_status
    {
        public string EXECUTE_BY { get; set; }
        public DateTime? EXECUTE_DATE { get; set; }
        /// <summary>
        /// EF Core generates no value for a string key, so the GUID must be set before the row is
        /// added.
        /// </summary>
        public string GUID { get; set; }
        public string ORDER_ID { get; set; }
        public int PROCESS_STATUS { get; set; }
        public decimal SEQ_NO { get; set; }
        public string STATUS_DESC { get; set; }
        public int STATUS_ID { get; set; }
    }
}
