using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The abc_rule row as the UI edits and lists it (registered against abc_rule with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ABCRuleQueryDTO
    {
        public decimal? ABC_INVENTORY_ROTATION_WEIGHT { get; set; }
        public decimal? ABC_PICK_FREQUENCY_WEIGHT { get; set; }
        public decimal? ABC_REPLENISH_FREQUENCY_WEIGHT { get; set; }
        public string ABC_RULE_ID { get; set; }
        public string ABC_RULE_NAME { get; set; }
        public decimal? ABC_SHIPPED_QTY_WEIGHT { get; set; }
        public decimal? ABC_SUBSCRIBE_COUNT_WEIGHT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string RP_CONSTRAINT_ID { get; set; }
        public string SO_CONSTRAINT_ID { get; set; }
        public string ABC_CYCLE_TYPE { get; set; }
        public string IS_DEFAULT { get; set; }
    }
}
