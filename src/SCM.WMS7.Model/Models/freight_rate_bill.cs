using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table freight_rate_bill: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("freight_rate_bill")]
    public partial class freight_rate_bill
    {
    }
}
