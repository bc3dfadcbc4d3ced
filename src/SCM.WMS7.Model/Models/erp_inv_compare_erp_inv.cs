using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table erp_inv_compare_erp_inv: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("erp_inv_compare_erp_inv")]
    public partial class erp_inv_compare_erp_inv
    {
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
    }
}
