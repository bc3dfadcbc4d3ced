using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pfep_vendor: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VENDOR_ID))]
    [Table("pfep_vendor")]
    public partial class pfep_vendor
    {
        public string SKU_GID { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
