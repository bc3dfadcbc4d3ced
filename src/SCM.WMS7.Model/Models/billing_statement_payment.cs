using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_statement_payment: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("billing_statement_payment")]
    public partial class billing_statement_payment
    {
    }
}
