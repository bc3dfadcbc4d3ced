using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table work_duty: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("work_duty")]
    public partial class work_duty
    {
        public DateTime DUTY_DAY { get; set; }
        public string PERSONNEL_ID { get; set; }
        public string PLATFORM_ID { get; set; }
        public string WH_ID { get; set; }
        public string WORK_SHIFT_ID { get; set; }
    }
}
