using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tk_task_sku_info: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tk_task_sku_info")]
    public partial class tk_task_sku_info
    {
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_CLASS_NAME { get; set; }
        public string SKU_CLASS_NAME2 { get; set; }
    }
}
