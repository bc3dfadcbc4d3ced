/*
 * Carries the state of a putaway task generation run: receipt, lot, target LPN, warehouse
 * configuration and work context, the putaway details and task lists involved, next location
 * choices, and switches for assignment, inventory checks, partial commit, SKU combining,
 * unit-of-work wrapping and location limits. It is declared in SCM.WMS7.Service.Common, so users
 * import that namespace rather than the folder's.
 */
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Common
{
    public class PutawayTaskInfo
    {
        public bool AllowPartPutaway { get; set; }
        public string AssignRuleId { get; set; }
        public string GenerateType { get; set; }
        /// <summary>
        /// GeneratedTasks and PutawayTaskList hold the same entity type as separate lists; nothing
        /// here links them.
        /// </summary>
        public List<putaway_task_detail> GeneratedTasks { get; set; }
        public bool IsAssigned { get; set; }
        public bool IsCheckInv { get; set; }
        public bool IsGenerateTask { get; set; }
        public bool IsMustHasSkuRep { get; set; }
        public bool IsOnlyOneLoc { get; set; }
        public bool IsPartCommit { get; set; }
        public bool IsSameLpnToSameLoc { get; set; }
        public bool IsSameSkuLpnToSameLoc { get; set; }
        public bool IsSkuCombine { get; set; }
        public bool IsUnitOfWorkWrap { get; set; }
        public int LocCount { get; set; }
        public LotAttributeDTO LotInfo { get; set; }
        public int PriorityPassage { get; set; }
        public List<putaway_detail> PutawayDetailList { get; set; }
        public List<putaway_task_detail> PutawayTaskList { get; set; }
        public string Receipt_Id { get; set; }
        public string ToLpnId { get; set; }
        public Quantum.Framework.IWmsWorkContext UnityContainer { get; set; }
        public WHConfigQueryDTO WH { get; set; }
        public string nextLocId { get; set; }
        public List<string> nextSuggestLocs { get; set; }
    }
}
