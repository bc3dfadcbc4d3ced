using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("task_detail")]
    public partial class task_detail
    {
        public string GUID { get; set; }
        public decimal PT_LINE_ID { get; set; }
    }
}
