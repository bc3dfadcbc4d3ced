/*
 * Maps each row of the wave_pick_task table to one object, keyed by TASK_ID alone. A context
 * therefore tracks at most one instance per task id, and inserting a second row with an id already
 * stored fails on the key. The added mapping attribute ties this entity type to
 * WavePickTaskQueryDTO. Its non-nullable decimal totals default to 0 on a new object, and a NULL
 * in those columns cannot be read into them, so materialising such a row throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_pick_task: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TASK_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.WavePickTaskQueryDTO))]
    [Table("wave_pick_task")]
    public partial class wave_pick_task
    {
        public string ASSIGN_BY { get; set; }
        public string ASSIGN_BY_NAME { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public string ASSIGN_TYPE { get; set; }
        public string BILL_TYPE { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        /// <summary>
        /// This is non-nullable, so a task built in code without a container volume is saved with
        /// 0, not NULL.
        /// </summary>
        public decimal CONTAINER_VOLUME { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? CREATED_TIME { get; set; }
        public string CREATED_USER_ID { get; set; }
        public string GENERATE_TASK_RULE_ID { get; set; }
        public decimal? GENERATE_TASK_RULE_LINE_ID { get; set; }
        public DateTime? MODIFIED_TIME { get; set; }
        public string MODIFIED_USER_ID { get; set; }
        public string OPERATION_USER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_AREA { get; set; }
        public string PICK_TASK_TYPE { get; set; }
        public string REMARKS { get; set; }
        public string REPLENISHMENT_STATUS { get; set; }
        /// <summary>
        /// SUM_QTY, SUM_VOLUME and SUM_WEIGHT are non-nullable decimals. Any total not set when the
        /// task is created is stored as 0.
        /// </summary>
        public decimal SUM_QTY { get; set; }
        public decimal SUM_VOLUME { get; set; }
        public decimal SUM_WEIGHT { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public decimal? TASK_ASSIGN_RULE_LINE_ID { get; set; }
        /// <summary>
        /// This is the sole key. Entity Framework generates no value for a string key by default,
        /// so it must be filled before the object is added.
        /// </summary>
        public string TASK_ID { get; set; }
        /// <summary>
        /// This is a count held as a non-nullable decimal, so a task with two lines carries 2m, and
        /// an unset count saves as 0.
        /// </summary>
        public decimal TASK_LINE_COUNT { get; set; }
        public string TASK_OPERATION_MODE { get; set; }
        public string TASK_STATUS { get; set; }
        public string TASK_TYPE { get; set; }
        public string TASK_UDF1 { get; set; }
        public string TASK_UDF2 { get; set; }
        public string TASK_UDF3 { get; set; }
        /// <summary>
        /// This is nullable, unlike the SUM_* totals, so "no case quantity" stays NULL instead of
        /// becoming 0.
        /// </summary>
        public decimal? TOTAL_CASE_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
        /// <summary>
        /// This is non-nullable, so it reads back as 0 on a new object that never set it.
        /// </summary>
        public decimal WAVE_NUM { get; set; }
        public string WAVE_PICK_TASK_UDF1 { get; set; }
        public string WAVE_PICK_TASK_UDF10 { get; set; }
        public string WAVE_PICK_TASK_UDF4 { get; set; }
        public string WAVE_PICK_TASK_UDF5 { get; set; }
        public string WAVE_PICK_TASK_UDF6 { get; set; }
        public string WAVE_PICK_TASK_UDF9 { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
