using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_rate_data: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("billing_rate_data")]
    public partial class billing_rate_data
    {
    }
}
