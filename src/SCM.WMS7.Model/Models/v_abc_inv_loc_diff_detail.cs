using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_abc_inv_loc_diff_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_abc_inv_loc_diff_detail")]
    public partial class v_abc_inv_loc_diff_detail
    {
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
