using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table import: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(IMPORT_SETTING_ID))]
    [Table("import")]
    public partial class import
    {
        public decimal IMPORT_MAX_COUNT { get; set; }
        public string IMPORT_SETTING_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
