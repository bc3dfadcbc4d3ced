/*
 * Maps base_sku rows keyed by SKU_ID alone, holding the owner, class, a name and a picture link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table base_sku: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_ID))]
    [Table("base_sku")]
    public partial class base_sku
    {
        /// <summary>
        /// Held as a non-nullable decimal rather than a string flag like those in other tables, so
        /// it reads 0 when unset.
        /// </summary>
        public decimal IS_NEED_BARCODE { get; set; }
        public string LIST_PICTURE_URL { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME_CN { get; set; }
    }
}
