/*
 * Holds a QC rule header: its id, its warehouse, and the IS_ACTIVE and IS_DEFAULT string flags.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QcRuleEditDTO
    {
        public string QC_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string WH_ID { get; set; }
    }
}
