using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_detail_cancel_history: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("receipt_detail_cancel_history")]
    public partial class receipt_detail_cancel_history
    {
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_HISTORY_SYNC_FLG { get; set; }
    }
}
