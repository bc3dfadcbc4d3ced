/*
 * Carries one sort line of a putaway strategy. EXECUTE_SEQ_NO, SORT_FUNCTION and SORT_WEIGHT are
 * non-nullable decimals, so each holds 0 on a new instance. A weight or sequence of 0 can't be
 * told apart from one that was never set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayStrategySortEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string PUTAWAY_STRATEGY_ID { get; set; }
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string FIELD_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PUTAWAY_STRATEGY_FIELD { get; set; }
        public string PUTAWAY_STRATEGY_FIELD_DES { get; set; }
        public string PUTAWAY_STRATEGY_SORT_MODE { get; set; }
        public decimal SORT_FUNCTION { get; set; }
        public decimal SORT_WEIGHT { get; set; }
        public string TABLE_NAME { get; set; }
        public string TABLE_NAME_DESC { get; set; }
    }
}
