using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pick_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("pick_detail")]
    public partial class pick_detail
    {
        public string DROP_LOC { get; set; }
        public string PICK_ID { get; set; }
        public string PICK_LOC { get; set; }
        public string SKU_ID { get; set; }
        public int STATUS { get; set; }
    }
}
