using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_replace: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SUBSTITUTE_CODE_GROUP))]
    [Table("sku_replace")]
    public partial class sku_replace
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID1 { get; set; }
        public string SKU_ID10 { get; set; }
        public string SKU_ID2 { get; set; }
        public string SKU_ID3 { get; set; }
        public string SKU_ID4 { get; set; }
        public string SKU_ID5 { get; set; }
        public string SKU_ID6 { get; set; }
        public string SKU_ID7 { get; set; }
        public string SKU_ID8 { get; set; }
        public string SKU_ID9 { get; set; }
        public string SKU_NAME1 { get; set; }
        public string SUBSTITUTE_CODE_GROUP { get; set; }
    }
}
