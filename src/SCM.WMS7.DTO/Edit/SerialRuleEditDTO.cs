using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialRuleEditDTO
    {
        public string SERIAL_BUSINESS { get; set; }
        public string SERIAL_RULE_ID { get; set; }
    }
}
