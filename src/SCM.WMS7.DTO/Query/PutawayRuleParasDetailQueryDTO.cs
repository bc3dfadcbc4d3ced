/*
 * One parameter line of a putaway rule: TABLE_FIELD, OPERATOR and PARAMETER, a value source in
 * VALUE_TABLE, VALUE_FIELD and VALUE_FIELD_NAME, the strategy, RSV_SORT_ID and the warehouse.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PutawayRuleParasDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string RSV_SORT_ID { get; set; }
        public string OPERATOR { get; set; }
        public string PARAMETER { get; set; }
        /// <summary>
        /// PTD_LINE_ID and LINE_ID are non-nullable, so both read 0 until set.
        /// </summary>
        public decimal PTD_LINE_ID { get; set; }
        public string TABLE_FIELD { get; set; }
        public string VALUE_FIELD { get; set; }
        public string VALUE_FIELD_NAME { get; set; }
        public string VALUE_TABLE { get; set; }
        public string WH_ID { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
    }
}
