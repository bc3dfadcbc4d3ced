/*
 * Maps inv_transfer_status through EF Core, keyed by GUID, so one ORDER_ID can gather many rows
 * told apart by the nullable SEQ_NO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_transfer_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("inv_transfer_status")]
    public partial class inv_transfer_status
    {
        public string CREATED_BY { get; set; }
        public string EXECUTE_BY { get; set; }
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public string GUID { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? SEQ_NO { get; set; }
        /// <summary>
        /// STATUS is a non-null int that starts at 0. STATUS_NAME is a separate string that nothing
        /// here keeps in step with it.
        /// </summary>
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
