using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table allocationrule_criteria_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("allocationrule_criteria_detail")]
    public partial class allocationrule_criteria_detail
    {
    }
}
