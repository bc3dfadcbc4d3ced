/*
 * Configures a location suggestion: the putaway rule and rule lines, a dynamic-search filter, an
 * extra location condition string, and suggestion quantity and batch counts. It also holds flags
 * for locking, move putaway, same-LPN placement, priority and skipping receipt-detail checks. Both
 * counts are ints that default to 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SuggestLocOptions
    {
        public bool IsLockInvSuggested { get; set; }
        public bool IsMovePutaway { get; set; }
        public bool IsNotCheckReceiptDetail { get; set; }
        public bool IsSameLpnToSameLoc { get; set; }
        public bool IsSuggestedPrioriry { get; set; }
        public string PutawayRuleId { get; set; }
        public int SuggestLocBatchCount { get; set; }
        public int SuggestLocQty { get; set; }
        public List<decimal> putawayRuleLineIds { get; set; }
        public global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel putawaySuggestLocFilter { get; set; }
        public string AppendLocCondition { get; set; }
    }
}
