/*
 * Describes goods needing a location: owner, SKU and its keys, pack, lot, quantity, LPN and case,
 * dimensions, source and reference locations, receipt and putaway line. It also holds optional
 * assigned locations, priority passages and a search filter. Qty, PtLineId and PriorityPassage
 * default to 0 and the bools to false, so a caller that omits them sends zero or false.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Search;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SuggestLocRequestDTO
    {
        public List<string> AssignLocIds { get; set; }
        public string CaseId { get; set; }
        public string CustomerId { get; set; }
        public string FromLoc { get; set; }
        public bool IsEmptyPalletsIn { get; set; }
        public bool IsKeepLocInvData { get; set; }
        public string KeyLot { get; set; }
        public LotAttributeDTO Lot { get; set; }
        public string LpnId { get; set; }
        public string OwnerId { get; set; }
        public string PackId { get; set; }
        /// <summary>
        /// A single int sits beside PriorityPassageList, which holds decimals, so the two values
        /// are kept and read separately.
        /// </summary>
        public int PriorityPassage { get; set; }
        public List<decimal> PriorityPassageList { get; set; }
        public decimal PtLineId { get; set; }
        public DimensionDTO PutInDimension { get; set; }
        public decimal Qty { get; set; }
        public string RDHGuid { get; set; }
        public string ReceiptId { get; set; }
        public string ReferenceLoc { get; set; }
        public string SkuId { get; set; }
        public string SkuKey { get; set; }
        public string SkuOwnerId { get; set; }
        public global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel putawaySuggestLocFilter { get; set; }
    }
}
