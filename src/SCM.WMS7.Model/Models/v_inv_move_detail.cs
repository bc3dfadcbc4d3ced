using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_inv_move_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_inv_move_detail")]
    public partial class v_inv_move_detail
    {
        public decimal? MOVE_QTY { get; set; }
        public int MOVE_STATUS_SC { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
