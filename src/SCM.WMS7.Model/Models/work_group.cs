using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table work_group: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WORK_GROUP_ID))]
    [Table("work_group")]
    public partial class work_group
    {
        public string IS_ACTIVE { get; set; }
        public string WORK_GROUP_ID { get; set; }
        public string WORK_GROUP_NAME { get; set; }
    }
}
