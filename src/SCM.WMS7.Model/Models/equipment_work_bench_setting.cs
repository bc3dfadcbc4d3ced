/*
 * Maps equipment_work_bench_setting rows through EF Core, keyed by GUID, with five string columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table equipment_work_bench_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("equipment_work_bench_setting")]
    public partial class equipment_work_bench_setting
    {
        /// <summary>
        /// Same name as equipment_management.EQUIPMENT_CODE, which is not that table's key.
        /// </summary>
        public string EQUIPMENT_CODE { get; set; }
        public string GUID { get; set; }
        public string MODULE { get; set; }
        public string PAGE_CONFIG { get; set; }
        public string TYPE { get; set; }
    }
}
