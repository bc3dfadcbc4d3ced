using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_pay_statement_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("billing_pay_statement_detail")]
    public partial class billing_pay_statement_detail
    {
    }
}
