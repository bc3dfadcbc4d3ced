using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table code_driven_action: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("code_driven_action")]
    public partial class code_driven_action
    {
    }
}
