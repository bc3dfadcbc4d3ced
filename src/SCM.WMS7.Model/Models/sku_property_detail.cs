using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_property_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("sku_property_detail")]
    public partial class sku_property_detail
    {
        public string LOT_ATTR_PROPERTIES { get; set; }
    }
}
