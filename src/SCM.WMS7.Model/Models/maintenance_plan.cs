/*
 * Maps the maintenance_plan table for EF Core, one row per MAINTENANCE_PLAN_ID, with audit, status
 * and scope columns of the same names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table maintenance_plan: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MAINTENANCE_PLAN_ID))]
    [Table("maintenance_plan")]
    public partial class maintenance_plan
    {
        public string AUDITED_BY { get; set; }
        /// <summary>
        /// AUDITED_DATE is nullable, so an unaudited plan can carry no date at all.
        /// </summary>
        public DateTime? AUDITED_DATE { get; set; }
        public string MAINTENANCE_PLAN_ID { get; set; }
        public string MAINTENANCE_PLAN_NAME { get; set; }
        public string MP_GEN_DIMENSION_SC { get; set; }
        /// <summary>
        /// MP_STATUS_SC is the only non-string column, a non-nullable int that is 0 on a new plan
        /// until set.
        /// </summary>
        public int MP_STATUS_SC { get; set; }
        /// <summary>
        /// NON_MAINTENANCE_AREA, NON_MAINTENANCE_ZONE and SPECIAL_MAINTENANCE_SET are single string
        /// columns, so whatever they hold is stored as one text value per row.
        /// </summary>
        public string NON_MAINTENANCE_AREA { get; set; }
        public string NON_MAINTENANCE_ZONE { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public string SPECIAL_MAINTENANCE_SET { get; set; }
    }
}
