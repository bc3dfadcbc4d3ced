/*
 * Holds one carry rule line: device task type, equipment, order constraint id and details, and
 * start and destination BIT settings given as table, field, type and fixed value.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MultiPointCarryRuleDetailEditDTO
    {
        public string CARRY_RULE_ID { get; set; }
        public string DEVICE_TASK_TYPE { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        /// <summary>
        /// LINE_ID is non-nullable, so it binds 0 when omitted.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        /// <summary>
        /// OrderConstraintDetails reuses ConstraintsDetailEditDTO, the same shape that
        /// MaintenancePlanEditDTO uses for SkuConstraintDetails.
        /// </summary>
        public List<ConstraintsDetailEditDTO> OrderConstraintDetails { get; set; }
        public string DEST_BIT_FIELD { get; set; }
        public string DEST_BIT_TABLE { get; set; }
        public string DEST_BIT_TYPE { get; set; }
        public string FIXED_DEST_BIT_VALUE { get; set; }
        public string FIXED_START_BIT_VALUE { get; set; }
        public string START_BIT_FIELD { get; set; }
        public string START_BIT_TABLE { get; set; }
        public string START_BIT_TYPE { get; set; }
    }
}
