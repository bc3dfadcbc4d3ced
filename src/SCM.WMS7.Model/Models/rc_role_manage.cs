using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rc_role_manage: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("rc_role_manage")]
    public partial class rc_role_manage
    {
        public string ROLE_COLUMN { get; set; }
        public string ROLE_CTRL { get; set; }
        public string ROLE_FIELD { get; set; }
        public string ROLE_TABLE { get; set; }
        public string ROLE_VALUE { get; set; }
    }
}
