/*
 * Maps the SKUs assigned to a QC category, keyed by ID. LINE_ID is a required decimal, and the key
 * does not stop one SKU from being listed twice in a category.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_qc_category_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("sku_qc_category_detail")]
    public partial class sku_qc_category_detail
    {
        public string CATEGORY_ID { get; set; }
        public string ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
