/*
 * Carries one preallocate rule header keyed by PREALLOCATE_RULE_ID. It points to a constraint and
 * a rotation rule by id and has level and logic codes and three string flags.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PreallocateRuleEditDTO
    {
        public string PREALLOCATE_RULE_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_PACK_PRIOR { get; set; }
        public string PREALLOCATE_LEVEL_SC { get; set; }
        public string PROCESS_LOGIC_SC { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
