/*
 * Maps one status step of an abnormal work order, keyed by order id plus STATUS, so each order
 * holds at most one row per status value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table abnormal_work_order_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ABNORMAL_WORK_ORDER_ID), nameof(STATUS))]
    [Table("abnormal_work_order_status")]
    public partial class abnormal_work_order_status
    {
        public string ABNORMAL_WORK_ORDER_ID { get; set; }
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public decimal SEQ_NO { get; set; }
        /// <summary>
        /// Because STATUS is part of the key, writing a second row for the same status of one order
        /// conflicts with the first instead of adding to it.
        /// </summary>
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
