/*
 * Maps tt_teldefen_statement_refund_line rows for EF Core. Each line carries a REFUND_DEAL_NO, an
 * optional amount, a reason and a scale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_teldefen_statement_refund_line: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LINE_ID))]
    [Table("tt_teldefen_statement_refund_line")]
    public partial class tt_teldefen_statement_refund_line
    {
        /// <summary>
        /// The sole key, so LINE_ID must be unique across every refund, not just within one
        /// REFUND_DEAL_NO.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal? REFUND_AMOUNT { get; set; }
        public string REFUND_DEAL_NO { get; set; }
        public string REFUND_REASON { get; set; }
        public string REFUND_SCALE { get; set; }
        public string REMARK { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
