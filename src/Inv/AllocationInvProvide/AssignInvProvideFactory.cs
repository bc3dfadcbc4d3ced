using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache.Core;
using SCM.WMS7.Service.Common.Cache.Models;
using SCM.WMS7.Service.Inv.AllocationRuleSys;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    /// <summary>
    /// 库存分配提供者工厂
    /// </summary>
    public partial class AssignInvProvideFactory : IAssignInvProvideFactory
    {
        private IWmsWorkContext unity;

        /// <summary>
        /// 库存提供
        /// </summary>
        private ISkuStockupInv skuStockupInv;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity"></param>
        public AssignInvProvideFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
        /// <summary>
        /// 设置备货库存
        /// </summary>
        /// <param name="skuStockupInv"></param>
        public void SetStockupInv(ISkuStockupInv skuStockupInv)
        {
            this.skuStockupInv = skuStockupInv;
        }

        /// <summary>
        /// A provider that draws on the stock-up inventory set by SetStockupInv; no provider over an ISkuStockupInv is
        /// in the tree (DummyAllocationInvProvide reads an IAssignInv), so it is not written.
        /// </summary>
        public IAllocationInvProvide CreateProvide()
        {
            throw new System.NotSupportedException("AssignInvProvideFactory.CreateProvide is not in this tree.");
        }
    }

    public partial class DummyAllocationInvProvide : IAllocationInvProvide
    {
        private string ownerId;
        private IAssignInv assignInv;
        public void Init(string ownerId)
        {
            this.ownerId = ownerId;
        }

        public void SetAssignInv(IAssignInv assignInv)
        {
            this.assignInv = assignInv;
        }

        public List<vinventory> GetInvs(List<string> skuIds)
        {
            // Reads stock from the assigned source in memory instead of the database. Init and
            // SetAssignInv must both be called first.
            return this.assignInv.GetVinventories().Where(x => x.OWNER_ID == ownerId && skuIds.Contains(x.SKU_ID)).ToList();
        }

        // The dummy provider hands out the assigned stock as it is: the condition setters keep nothing and its
        // condition is empty.
        public IAllocationInvProvide SetCondition(SCM.WMS7.DTO.Api.InvKey invKey) { return this; }

        public IAllocationInvProvide SetCondition(SCM.WMS7.DTO.Query.LotAttributeDTO lotCondition, string[] trackingLotFields, List<string> forceMatchFields = null) { return this; }

        public IAllocationInvProvide SetLotCondition(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lotCondition) { return this; }

        public IAllocationInvProvide SetCondition(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel locCondition) { return this; }

        public IAllocationInvProvide SetLpnCondition(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lpnCondition) { return this; }

        public IAllocationInvProvide SetRotationRuleId(string rotationRuleId, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo> appendSort = null) { return this; }

        public Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel GetCondition(SCM.WMS7.DTO.Query.LotAttributeDTO lot, string[] trackingLotFields, List<string> forceMatchFields)
        {
            return new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();
        }
    }
}
