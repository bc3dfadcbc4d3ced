using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table ob_item_event_lut: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("ob_item_event_lut")]
    public partial class ob_item_event_lut
    {
    }
}
