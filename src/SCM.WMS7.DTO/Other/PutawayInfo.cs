/*
 * Collects the inputs of a putaway request: the receipt or receipts, owner, SKU, LPN, case and
 * external id, the target LPN, lot attributes, warehouse configuration and the work context, plus
 * switches such as partial putaway, task generation, required SKU setup and same-SKU LPN grouping.
 */
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PutawayInfo
    {
        public bool AllowPartPutaway { get; set; }
        public string Case_Id { get; set; }
        public string External_Id { get; set; }
        public bool IsGenerateTask { get; set; }
        public bool IsMustHasSkuRep { get; set; }
        public bool IsNotFilterEmptyInv { get; set; }
        public bool IsSameSkuLpnToSameLoc { get; set; }
        public string LPN_Id { get; set; }
        public string Owner_Id { get; set; }
        public SCM.WMS7.Service.Common.PutawayMethodType PutawayMethodType { get; set; }
        public List<string> ReceiptIds { get; set; }
        public string Receipt_Id { get; set; }
        public string SKU_Id { get; set; }
        public LotAttributeDTO SKU_Lot { get; set; }
        public string ToLpnId { get; set; }
        public Quantum.Framework.IWmsWorkContext UnityContainer { get; set; }
        public WHConfigQueryDTO WH { get; set; }
        /// <summary>
        /// PtQty is a string, so whoever reads it has to parse it before doing arithmetic.
        /// </summary>
        public string PtQty { get; set; }
        /// <summary>
        /// A single suggestLoc and a list nextSuggestLocs are both carried; the class does not keep
        /// them in step.
        /// </summary>
        public List<string> nextSuggestLocs { get; set; }
        public string suggestLoc { get; set; }
    }
}
