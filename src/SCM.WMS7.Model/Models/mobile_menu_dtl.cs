using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table mobile_menu_dtl: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("mobile_menu_dtl")]
    public partial class mobile_menu_dtl
    {
    }
}
