/*
 * Returns location suggestions for a receipt: the candidate location IDs, the detailed results, a
 * putaway rule detail, a nullable limit quantity and a nullable batch number.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SuggectLocResponseDTO
    {
        public int? Batch { get; set; }
        public decimal? LimitQty { get; set; }
        public List<string> LocIds { get; set; }
        public string ReceiptId { get; set; }
        public PutawayRuleDetailEditDTO RuleDetail { get; set; }
        public List<SuggestLocationResultDTO> SuggestLocationList { get; set; }
    }
}
