using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table related_equipment_management: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("related_equipment_management")]
    public partial class related_equipment_management
    {
        public string EQUIPMENT_CODE { get; set; }
        public string GUID { get; set; }
        public string RELATED_EQUIPMENT_CODE { get; set; }
    }
}
