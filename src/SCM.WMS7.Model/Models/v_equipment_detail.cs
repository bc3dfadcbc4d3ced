using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_equipment_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_equipment_detail")]
    public partial class v_equipment_detail
    {
        public string LPN_ID { get; set; }
    }
}
