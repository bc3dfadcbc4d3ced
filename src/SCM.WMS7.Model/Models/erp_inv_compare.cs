using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table erp_inv_compare: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("erp_inv_compare")]
    public partial class erp_inv_compare
    {
        public string GUID { get; set; }
        public int STATUS { get; set; }
    }
}
