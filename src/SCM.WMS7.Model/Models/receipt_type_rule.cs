using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_type_rule: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("receipt_type_rule")]
    public partial class receipt_type_rule
    {
    }
}
