using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table interface_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PLATFORM_INTERFACE_ID))]
    [Table("interface_setting")]
    public partial class interface_setting
    {
        public string INTERFACE_URL { get; set; }
        public string PLATFORM_INTERFACE_ID { get; set; }
    }
}
