using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table code_setting: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("code_setting")]
    public partial class code_setting
    {
        public string CODE_NAME { get; set; }
    }
}
