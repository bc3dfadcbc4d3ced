/*
 * Maps the v_sku_replenishment view for EF Core queries only, pairing an owner's SKU with a
 * location and that location's string flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_sku_replenishment: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_sku_replenishment")]
    public partial class v_sku_replenishment
    {
        public string IS_MIXSKU { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// IS_MIXSKU and LOC_VAILDATION are strings that may be null, so checks on them compare
        /// text.
        /// </summary>
        public string LOC_VAILDATION { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
