using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table oms_trans_data: the columns the service layer reads and writes; one row per inventory
    /// transaction (OMSTransDataBase maps each inv_trans to one), so TRANS_ID keys it for the inserts.</summary>
    [PrimaryKey(nameof(TRANS_ID))]
    [Table("oms_trans_data")]
    public partial class oms_trans_data
    {
        public decimal HOLD_QTY { get; set; }
        public string LOT { get; set; }
        public string ORDER_ID { get; set; }
        public string READ_FLAG { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SOURCE_TRANS_TYPE { get; set; }
        public string TRANS_ID { get; set; }
        public decimal TRANS_QTY { get; set; }
        public string TRANS_TYPE { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string WhGid { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string WhId { get; set; }
    }
}
