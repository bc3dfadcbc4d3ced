using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PalletizedRuleEditDTO
    {
        public string PALLETIZED_RULE_ID { get; set; }
    }
}
