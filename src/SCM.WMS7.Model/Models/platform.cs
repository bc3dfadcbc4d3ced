using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table platform: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PLATFORM_ID))]
    [Table("platform")]
    public partial class platform
    {
        public string IS_ACTIVE { get; set; }
        public string PLATFORM_ID { get; set; }
    }
}
