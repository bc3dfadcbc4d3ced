using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_qc_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("sku_qc_setting")]
    public partial class sku_qc_setting
    {
        public string ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
