using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_consumables_history: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_consumables_history")]
    public partial class v_consumables_history
    {
    }
}
