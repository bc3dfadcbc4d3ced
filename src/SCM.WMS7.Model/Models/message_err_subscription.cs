using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table message_err_subscription: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("message_err_subscription")]
    public partial class message_err_subscription
    {
    }
}
