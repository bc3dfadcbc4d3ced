using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DALBEDEX
{
    public class TTDalbedexDmRuleEditDTO
    {
        public List<VasChargeDetailEditDTO> DetailList { get; set; }
        public string RULE_ID { get; set; }
    }
}
