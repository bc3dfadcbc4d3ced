using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_equipment_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("receipt_equipment_list")]
    public partial class receipt_equipment_list
    {
    }
}
