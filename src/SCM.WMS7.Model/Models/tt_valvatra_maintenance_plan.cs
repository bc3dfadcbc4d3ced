/*
 * Maps tt_valvatra_maintenance_plan rows for EF Core under the string key MAINTENANCE_PLAN_ID.
 * Each row holds an int status, who audited the plan and when.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_valvatra_maintenance_plan: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MAINTENANCE_PLAN_ID))]
    [Table("tt_valvatra_maintenance_plan")]
    public partial class tt_valvatra_maintenance_plan
    {
        public string AUDITED_BY { get; set; }
        /// <summary>
        /// Nullable, so a plan may have no audit date.
        /// </summary>
        public DateTime? AUDITED_DATE { get; set; }
        public string MAINTENANCE_PLAN_ID { get; set; }
        public int MP_STATUS_SC { get; set; }
    }
}
