/*
 * Maps tt_teldefen_statement_payment_line rows for EF Core. Each line carries a PAY_DEAL_NO, the
 * column that keys tt_teldefen_statement_payment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_teldefen_statement_payment_line: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LINE_ID))]
    [Table("tt_teldefen_statement_payment_line")]
    public partial class tt_teldefen_statement_payment_line
    {
        /// <summary>
        /// LINE_ID alone is the key, so line numbers must be unique across all payments, not just
        /// within one.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal PAY_AMOUNT { get; set; }
        public string PAY_DEAL_NO { get; set; }
        public string PAY_SCALE { get; set; }
        public string REMARK { get; set; }
        public string STATEMENT_ID { get; set; }
    }
}
