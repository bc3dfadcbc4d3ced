using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_sku_maintenance: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_sku_maintenance")]
    public partial class v_sku_maintenance
    {
    }
}
