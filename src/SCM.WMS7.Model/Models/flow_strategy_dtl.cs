using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table flow_strategy_dtl: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("flow_strategy_dtl")]
    public partial class flow_strategy_dtl
    {
    }
}
