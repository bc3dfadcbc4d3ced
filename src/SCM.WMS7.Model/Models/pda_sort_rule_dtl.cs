using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pda_sort_rule_dtl: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("pda_sort_rule_dtl")]
    public partial class pda_sort_rule_dtl
    {
    }
}
