using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_packing_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_packing_detail_list")]
    public partial class v_packing_detail_list
    {
    }
}
