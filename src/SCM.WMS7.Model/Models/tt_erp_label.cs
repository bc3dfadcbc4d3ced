using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_erp_label: the columns the service layer reads and writes.</summary>
    [Table("tt_erp_label")]
    public partial class tt_erp_label
    {
        public string LPN_ID { get; set; }
    }
}
