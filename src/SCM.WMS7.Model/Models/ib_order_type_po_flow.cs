using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ib_order_type_po_flow: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ib_order_type_po_flow")]
    public partial class ib_order_type_po_flow
    {
    }
}
