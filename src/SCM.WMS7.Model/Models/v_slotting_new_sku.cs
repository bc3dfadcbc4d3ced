using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_slotting_new_sku: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_slotting_new_sku")]
    public partial class v_slotting_new_sku
    {
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
