using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_qc: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(sku_id), nameof(pnno))]
    [Table("sku_qc")]
    public partial class sku_qc
    {
        public string pnno { get; set; }
        public string sku_id { get; set; }
        public string sqcdescr { get; set; }
        public string sqcodat { get; set; }
    }
}
