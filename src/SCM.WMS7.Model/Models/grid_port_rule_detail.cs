/*
 * Maps grid_port_rule_detail rows through EF Core under a composite key of GRID_PORT_RULE_ID then
 * LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table grid_port_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GRID_PORT_RULE_ID), nameof(LINE_ID))]
    [Table("grid_port_rule_detail")]
    public partial class grid_port_rule_detail
    {
        /// <summary>
        /// Nullable int, as is GRID_PORT_STATUS; null until set.
        /// </summary>
        public int? ASSIGN_AFTER_STATUS { get; set; }
        public string ASSIGN_DIMENSION { get; set; }
        public string ASSIGN_FORMULA { get; set; }
        public string ASSIGN_PORT_RESULT { get; set; }
        public string ASSIGN_START_GRID_PORT_ID { get; set; }
        public string CUSTOMER_CONSTRAINT_ID { get; set; }
        /// <summary>
        /// Non-nullable decimal, 0 on a new object unless set.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string GRID_PORT_RULE_ID { get; set; }
        public int? GRID_PORT_STATUS { get; set; }
        public string GRID_PORT_TYPE { get; set; }
        /// <summary>
        /// Second key part, a decimal, so Find takes (rule ID, 2m) in that order.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_CONSTRAINT_ID { get; set; }
    }
}
