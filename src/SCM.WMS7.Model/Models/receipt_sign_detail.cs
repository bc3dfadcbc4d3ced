using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_sign_detail: the columns the service layer reads and writes.</summary>
    [Table("receipt_sign_detail")]
    public partial class receipt_sign_detail
    {
        public string RECEIPT_HISTORY_GUID { get; set; }
        public int SIGN_QTY { get; set; }
    }
}
