using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_replenishment_from: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_replenishment_from")]
    public partial class v_replenishment_from
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
