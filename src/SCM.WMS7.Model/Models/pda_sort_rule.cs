using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pda_sort_rule: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("pda_sort_rule")]
    public partial class pda_sort_rule
    {
    }
}
