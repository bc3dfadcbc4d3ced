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
    }
}
