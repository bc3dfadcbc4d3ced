using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_property_relation: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sku_property_relation")]
    public partial class sku_property_relation
    {
        public string GUID { get; set; }
    }
}
