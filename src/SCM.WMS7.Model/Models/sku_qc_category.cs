using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_qc_category: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("sku_qc_category")]
    public partial class sku_qc_category
    {
        public string CATEGORY_ID { get; set; }
        public string ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string WH_ID { get; set; }
    }
}
