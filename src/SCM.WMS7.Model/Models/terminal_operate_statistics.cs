using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table terminal_operate_statistics: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("terminal_operate_statistics")]
    public partial class terminal_operate_statistics
    {
        public string GUID { get; set; }
    }
}
