using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_receipt_detail_history: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_receipt_detail_history")]
    public partial class v_receipt_detail_history
    {
        public string GUID { get; set; }
        public string LPN_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
    }
}
