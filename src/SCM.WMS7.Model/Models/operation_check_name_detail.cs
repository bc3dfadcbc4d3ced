using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table operation_check_name_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("operation_check_name_detail")]
    public partial class operation_check_name_detail
    {
    }
}
