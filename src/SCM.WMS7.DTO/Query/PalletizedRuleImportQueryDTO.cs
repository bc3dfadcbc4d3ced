using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PalletizedRuleImportQueryDTO
    {
        public string PALLETIZED_RULE_ID { get; set; }
    }
}
