using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sys_vas_sku_class: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("sys_vas_sku_class")]
    public partial class sys_vas_sku_class
    {
        public string IS_ACTIVE { get; set; }
        public string VAS_CLASS_ID { get; set; }
    }
}
