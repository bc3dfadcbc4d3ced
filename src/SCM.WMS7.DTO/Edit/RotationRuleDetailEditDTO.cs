/*
 * One sort step of a rotation rule. TABLE_NAME and ROTATION_FIELD name the column, SORT_MODE_SC
 * holds its sort mode, and EXECUTE_SEQ_NO gives its place in the sequence.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RotationRuleDetailEditDTO
    {
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string ROTATION_FIELD { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string TABLE_NAME { get; set; }
        public string SORT_MODE_SC { get; set; }
        public string WH_ID { get; set; }
    }
}
