/*
 * Extends DisassemblyOrderRelatedData with rows preloaded for many disassembly orders at once.
 * InitData groups the supplied bom, detail and pick-detail lists by DISASSEMBLY_ID. The getters
 * that take an ID serve from those groups and fall back to the inherited parameterless getters
 * when an ID wasn't preloaded.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheDisassemblyOrderRelatedData : DisassemblyOrderRelatedData
    {
        private Dictionary<string, disassembly_order> orders;
        private Dictionary<string, List<disassembly_bom_detail>> bomDetails;
        private Dictionary<string, List<disassembly_detail>> details;
        private Dictionary<string, List<disassembly_pick_detail>> pickDetails;

        public CacheDisassemblyOrderRelatedData(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }
        /// <summary>
        /// A null argument keeps that list's earlier cache, and a non-null one replaces it. Orders
        /// are keyed one per ID, so a duplicate DISASSEMBLY_ID makes ToDictionary throw.
        /// </summary>
        public void InitData(List<disassembly_order> orders, List<disassembly_bom_detail> bomDetails, List<disassembly_detail> details, List<disassembly_pick_detail> pickDetails)
        {
            if (orders!=null)
            {
                this.orders = orders.ToDictionary(t => t.DISASSEMBLY_ID, v => v);
            }
            if (bomDetails!=null)
            {
                this.bomDetails = bomDetails.GroupBy(g => g.DISASSEMBLY_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
            if (details!=null)
            {
                this.details = details.GroupBy(g => g.DISASSEMBLY_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
            if (pickDetails!=null)
            {
                this.pickDetails = pickDetails.GroupBy(g => g.DISASSEMBLY_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
 
        }
        /// <summary>
        /// For example, after InitData with bom rows for D1 and D2, GetBomDetails("D1") returns
        /// D1's group, while GetBomDetails("D3") calls the base GetBomDetails(). Once the
        /// dictionary exists, a null ID throws from ContainsKey.
        /// </summary>
        public List<disassembly_bom_detail> GetBomDetails(string assemblyId)
        {
            if (bomDetails != null && bomDetails.ContainsKey(assemblyId))
            {
                return bomDetails[assemblyId];
            }
            return GetBomDetails();
        }
        /// <summary>
        /// Uses the same lookup-then-fallback as GetBomDetails, over the detail groups.
        /// </summary>
        public List<disassembly_detail> GetDetails(string assemblyId)
        {
            if (details != null && details.ContainsKey(assemblyId))
            {
                return details[assemblyId];
            }
            return GetDetails();
        }
        /// <summary>
        /// Uses the same lookup-then-fallback, over the pick-detail groups.
        /// </summary>
        public List<disassembly_pick_detail> GetPickDetails(string assemblyId)
        {
            if (pickDetails!=null && pickDetails.ContainsKey(assemblyId))
            {
                return pickDetails[assemblyId];
            }
            return GetPickDetails();
        }
    }
}
