using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pack_uom: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(UOM_ID))]
    [Table("pack_uom")]
    public partial class pack_uom
    {
        public string PACK_ID { get; set; }
        public string UOM_ID { get; set; }
    }
}
