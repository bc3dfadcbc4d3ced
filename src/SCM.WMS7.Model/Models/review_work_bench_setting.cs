using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table review_work_bench_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(REVIEW_WORK_BENCH_SETTING_ID))]
    [Table("review_work_bench_setting")]
    public partial class review_work_bench_setting
    {
        public string PAGE_CONFIG { get; set; }
        public string REVIEW_WORK_BENCH_SETTING_ID { get; set; }
    }
}
