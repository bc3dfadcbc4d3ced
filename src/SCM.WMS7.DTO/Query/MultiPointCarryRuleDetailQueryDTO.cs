using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The multipoint_carry_rule_detail row as the UI edits and lists it (registered against multipoint_carry_rule_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class MultiPointCarryRuleDetailQueryDTO
    {
        public string CARRY_RULE_ID { get; set; }
        public string DEST_BIT_FIELD { get; set; }
        public string DEST_BIT_TABLE { get; set; }
        public string DEST_BIT_TYPE { get; set; }
        public string DEVICE_TASK_TYPE { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string FIXED_DEST_BIT_VALUE { get; set; }
        public string FIXED_START_BIT_VALUE { get; set; }
        public decimal LINE_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string START_BIT_FIELD { get; set; }
        public string START_BIT_TABLE { get; set; }
        public string START_BIT_TYPE { get; set; }
    }
}
