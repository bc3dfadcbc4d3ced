using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table owner_inv_setting_filter: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("owner_inv_setting_filter")]
    public partial class owner_inv_setting_filter
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string INV_PS_GUID { get; set; }
    }
}
