/*
 * Maps shipping_process_list, keyed by GUID alone, so several rows may share one ORDER_ID and
 * WH_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_process_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("shipping_process_list")]
    public partial class shipping_process_list
    {
        /// <summary>
        /// EXECUTE_B_DATE and EXECUTE_E_DATE are nullable, so a row can be stored with either one
        /// left empty.
        /// </summary>
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public string EXECUTE_OPSTEP_DESCR { get; set; }
        public int EXECUTE_OPSTEP_SC { get; set; }
        public string GUID { get; set; }
        public DateTime? LAST_OP_DT { get; set; }
        public string ORDER_ID { get; set; }
        public int PROCESS_STATUS { get; set; }
        /// <summary>
        /// RETRY_TIME_INTERVAL is held as text, so any reader has to parse it itself.
        /// </summary>
        public string RETRY_TIME_INTERVAL { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
