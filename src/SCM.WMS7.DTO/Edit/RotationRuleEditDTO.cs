/*
 * The header of a rotation rule for a warehouse. Its IS_ACTIVE, IS_DEFAULT and IS_INV_GROUP flags
 * are held as strings, so nothing here limits their values.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RotationRuleEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string ROTATION_RULE_NAME { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_INV_GROUP { get; set; }
        public string WH_ID { get; set; }
    }
}
