using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view rcv_receipt_header (receipts with their palletizing flag): the columns the service layer reads.</summary>
    [Keyless]
    [Table("rcv_receipt_header")]
    public partial class rcv_receipt_header
    {
        public DateTime? CREATED_DATE { get; set; }
        public string IS_RECEIPT_PALLETIZED { get; set; }
        public string RECEIPT_ID { get; set; }
        public int RECEIPT_STATUS_SC { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public decimal TOTAL_EXPECTED_QTY { get; set; }
    }
}
