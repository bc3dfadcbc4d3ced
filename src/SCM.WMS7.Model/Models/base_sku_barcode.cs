using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table base_sku_barcode: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("base_sku_barcode")]
    public partial class base_sku_barcode
    {
        public string BARCODE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
