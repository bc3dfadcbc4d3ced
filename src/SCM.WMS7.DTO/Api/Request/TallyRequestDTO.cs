/*
 * Carries a tally request over several receipts, with the level, mode and rule id given as
 * strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class TallyRequestDTO
    {
        public string Level { get; set; }
        public string Mode { get; set; }
        public List<string> ReceiptIds { get; set; }
        public string RuleId { get; set; }
    }
}
