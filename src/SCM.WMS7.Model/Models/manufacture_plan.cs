/*
 * Maps the manufacture_plan table for EF Core, one row per MANUFACTURE_PLAN_ID. An
 * EfEntityToDtoMapping attribute names ManufacturePlanQueryDTO as the type paired with this
 * entity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table manufacture_plan: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(MANUFACTURE_PLAN_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.ManufacturePlanQueryDTO))]
    [Table("manufacture_plan")]
    public partial class manufacture_plan
    {
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// The begin, end and planned begin dates are all nullable, so any of them can be absent
        /// independently of the others.
        /// </summary>
        public DateTime? MANUFACTURE_BEGIN_DATE { get; set; }
        public DateTime? MANUFACTURE_END_DATE { get; set; }
        public string MANUFACTURE_ORDER_ID { get; set; }
        public DateTime? MANUFACTURE_PLAN_BEGIN_DATE { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        /// <summary>
        /// MANUFACTURE_PLAN_STATUS_SC is a non-nullable int and is 0 on a new plan until set.
        /// </summary>
        public int MANUFACTURE_PLAN_STATUS_SC { get; set; }
        public string MANUFACTURE_PROCESSES { get; set; }
        public string MANUFACTURE_REQUIRED_ID { get; set; }
        /// <summary>
        /// PLAN_DAY_QTY is a non-nullable decimal, so an unset value is stored as 0.
        /// </summary>
        public decimal PLAN_DAY_QTY { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string ROW_VERSION { get; set; }
    }
}
