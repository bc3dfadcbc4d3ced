using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_detail_cancel_history: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("shipping_detail_cancel_history")]
    public partial class shipping_detail_cancel_history
    {
        public string EDI_HISTORY_SYNC_FLG { get; set; }
        public string EDI_SYNC_FLG { get; set; }
    }
}
