/*
 * Holds one maintenance plan: its id, name, dimension, item, periods, special and non-maintenance
 * settings, SKU constraint, audit fields and status.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MaintenancePlanQueryDTO
    {
        /// <summary>
        /// Despite its name this holds a nullable decimal, not a date, like the period fields below
        /// it.
        /// </summary>
        public decimal? APPROACHING_EXPIRY_DATE { get; set; }
        public decimal? GENERAL_MAINTENANCE_PERIOD { get; set; }
        public string MAINTENANCE_DIMENSION { get; set; }
        public string MAINTENANCE_ITEM { get; set; }
        public string MAINTENANCE_PERIOD_SET { get; set; }
        public string MAINTENANCE_PLAN_ID { get; set; }
        public string MAINTENANCE_PLAN_NAME { get; set; }
        public decimal? MAJOR_MAINTENANCE_PERIOD { get; set; }
        public string MP_GEN_DIMENSION_SC { get; set; }
        public string SPECIAL_MAINTENANCE_SET { get; set; }
        public string AUDITED_BY { get; set; }
        public DateTime? AUDITED_DATE { get; set; }
        /// <summary>
        /// A non-nullable int, so an unset plan status reads as 0.
        /// </summary>
        public int MP_STATUS_SC { get; set; }
        public string NON_MAINTENANCE_AREA { get; set; }
        public string NON_MAINTENANCE_ZONE { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
    }
}
