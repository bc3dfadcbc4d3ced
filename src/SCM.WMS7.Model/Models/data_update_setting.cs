using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table data_update_setting: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("data_update_setting")]
    public partial class data_update_setting
    {
        public string COLUMN_NAME { get; set; }
        public string DTO_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
