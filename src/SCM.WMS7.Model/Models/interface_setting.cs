using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table interface_setting: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("interface_setting")]
    public partial class interface_setting
    {
        public string INTERFACE_URL { get; set; }
    }
}
