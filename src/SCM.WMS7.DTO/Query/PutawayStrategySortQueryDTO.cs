using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The putaway_strategy_sort row as the UI edits and lists it (registered against putaway_strategy_sort with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PutawayStrategySortQueryDTO
    {
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string FIELD_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string PUTAWAY_STRATEGY_FIELD { get; set; }
        public string PUTAWAY_STRATEGY_FIELD_DES { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
        public string PUTAWAY_STRATEGY_SORT_MODE { get; set; }
        public decimal SORT_FUNCTION { get; set; }
        public decimal SORT_WEIGHT { get; set; }
        public string TABLE_NAME { get; set; }
        public string TABLE_NAME_DESC { get; set; }
    }
}
