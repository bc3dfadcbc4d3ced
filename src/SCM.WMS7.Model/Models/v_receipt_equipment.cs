using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_receipt_equipment: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_receipt_equipment")]
    public partial class v_receipt_equipment
    {
        public string LPN_ID { get; set; }
    }
}
