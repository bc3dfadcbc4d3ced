/*
 * Entity Framework Core maps this class onto receipt_process_list with GUID as the key; RECEIPT_ID
 * is an ordinary column outside the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_process_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("receipt_process_list")]
    public partial class receipt_process_list
    {
        /// <summary>
        /// Both dates are nullable and independent of each other, so subtracting one from the other
        /// gives a null TimeSpan? whenever either is null.
        /// </summary>
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public string EXECUTE_RPSTEP_DESCR { get; set; }
        /// <summary>
        /// EXECUTE_RPSTEP_SC and PROCESS_STATUS are non-nullable ints that default to 0 on a new
        /// row unless set.
        /// </summary>
        public int EXECUTE_RPSTEP_SC { get; set; }
        public string GUID { get; set; }
        public string PROCESS_CODE { get; set; }
        public int PROCESS_STATUS { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
