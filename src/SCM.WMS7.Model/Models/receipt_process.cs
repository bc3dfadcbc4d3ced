/*
 * Entity Framework Core maps this class onto receipt_process keyed by RECEIPT_ID alone, so each
 * receipt id has at most one row and the context tracks at most one instance for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_process: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID))]
    [Table("receipt_process")]
    public partial class receipt_process
    {
        public string IS_RECEIPT_ARRIVAL { get; set; }
        public string IS_RECEIPT_PALLETIZED { get; set; }
        public string IS_RECEIPT_PREQC { get; set; }
        public string IS_RECEIPT_PTQC { get; set; }
        public string IS_RECEIPT_PUTAWAY { get; set; }
        public string IS_RECEIPT_QC { get; set; }
        /// <summary>
        /// Non-nullable int, so a null in the column cannot be loaded into it, and a new row left
        /// unset stores 0.
        /// </summary>
        public int LAST_STATUS { get; set; }
        public string ORPS_GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_OPERATION_FLOW { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
