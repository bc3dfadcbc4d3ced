/*
 * Maps the maintenance_order table for EF Core, one row per MAINTENANCE_ORDER_ID. It also carries
 * an EfEntityToDtoMapping attribute that names MaintenanceOrderQueryDTO as the type paired with
 * this entity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table maintenance_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MAINTENANCE_ORDER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.MaintenanceOrderQueryDTO))]
    [Table("maintenance_order")]
    public partial class maintenance_order
    {
        /// <summary>
        /// ACTUAL_MAINTENANCE_QTY and EXPECT_MAINTENANCE_QTY are nullable, while
        /// MAINTAINED_LOC_QTY, ORIGINAL_QTY and TOTAL_LOC_QTY are not. For example,
        /// EXPECT_MAINTENANCE_QTY - ACTUAL_MAINTENANCE_QTY is null whenever either value is null.
        /// </summary>
        public decimal? ACTUAL_MAINTENANCE_QTY { get; set; }
        public decimal? EXPECT_MAINTENANCE_QTY { get; set; }
        public string IS_AUTO_HOLD { get; set; }
        public decimal MAINTAINED_LOC_QTY { get; set; }
        public DateTime? MAINTENANCE_DATE { get; set; }
        public string MAINTENANCE_DIMENSION { get; set; }
        public string MAINTENANCE_ITEM { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        /// <summary>
        /// MAINTENANCE_ORDER_STATUS_SC and MO_GENERATE_TYPE_SC are non-nullable ints, so both are 0
        /// on a new order until set.
        /// </summary>
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        /// <summary>
        /// MAINTENANCE_PLAN_ID is a plain string, and no navigation property to maintenance_plan is
        /// declared.
        /// </summary>
        public string MAINTENANCE_PLAN_ID { get; set; }
        public int MO_GENERATE_TYPE_SC { get; set; }
        public decimal ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal TOTAL_LOC_QTY { get; set; }
    }
}
