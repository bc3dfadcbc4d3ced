using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ecp_stock_loc_map: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ecp_stock_loc_map")]
    public partial class ecp_stock_loc_map
    {
    }
}
