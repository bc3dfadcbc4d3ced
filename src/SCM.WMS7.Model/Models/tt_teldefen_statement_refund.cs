/*
 * Maps tt_teldefen_statement_refund rows for EF Core under the string key
 * TT_TELDEFEN_STATEMENT_REFUND_ID. Each row records one refund, by REFUND_DEAL_NO, against a
 * PAY_ORDER_NO and a STATEMENT_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_teldefen_statement_refund: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TT_TELDEFEN_STATEMENT_REFUND_ID))]
    [Table("tt_teldefen_statement_refund")]
    public partial class tt_teldefen_statement_refund
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string PAY_ORDER_NO { get; set; }
        public decimal REFUND_AMOUNT { get; set; }
        public string REFUND_DEAL_NO { get; set; }
        /// <summary>
        /// A required decimal code, like REFUND_AMOUNT, so both are written as 0 when unset.
        /// </summary>
        public decimal REFUND_STATUS { get; set; }
        public string STATEMENT_ID { get; set; }
        public string TT_TELDEFEN_STATEMENT_REFUND_ID { get; set; }
    }
}
