using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table item_material: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("item_material")]
    public partial class item_material
    {
        public string GUID { get; set; }
    }
}
