using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table aq_vinv_lotattribute05: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("aq_vinv_lotattribute05")]
    public partial class aq_vinv_lotattribute05
    {
        public decimal HOLD_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string SKU_ID { get; set; }
    }
}
