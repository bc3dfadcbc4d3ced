using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_mivirio_labor_data_statistics: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("tt_mivirio_labor_data_statistics")]
    public partial class tt_mivirio_labor_data_statistics
    {
        public string ORDER_ID { get; set; }
        public string WORK_ORDER_NO { get; set; }
    }
}
