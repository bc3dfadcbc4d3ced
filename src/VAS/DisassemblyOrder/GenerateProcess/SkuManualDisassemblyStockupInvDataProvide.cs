/*
 * Supplies the stock that a manual per-SKU disassembly stock-up may draw from. Init registers the
 * order and keeps the requested SKU, and SetInvInfo keeps the lot and inventory key. GetAssignInv
 * turns these into an inventory query for the order's owner and SKU, loads the result into the
 * default assignment strategy and returns it. Validate compares the requested SKU with the order's
 * SKU. Init must run before GetAssignInv, which reads the order through relateData.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using SCM.WMS7.Service.VAS.WorkOrderManagement.ManualStockupProcessor;
using System.Collections.Generic;
using C = Quantum.FrameWorkCore.WebUI.C;
using E = Quantum.FrameWorkCore.ExceptionEx;
namespace SCM.WMS7.Service.VAS.DisassemblyOrder.GenerateProcess
{
    /// <summary>
    /// 按sku手工备货数据提供者
    /// </summary>
    public class SkuManualDisassemblyStockupInvDataProvide : IDisassemblyAssignInvDataProvide
    {

        #region 内部状态
        /// <summary>
        /// 拆卸单相关数据
        /// </summary>
        private IDisassemblyOrderRelatedData relateData;

        /// <summary>
        /// 库存分配条件提供服务
        /// </summary>
        private IAllocationInvProvide allocationInvProvide;

        /// <summary>
        /// 默认的分配策略
        /// </summary>
        private DefaultAssignInvProvide assignInvProvide;

        /// <summary>
        /// 批次
        /// </summary>
        private LotAttributeDTO skuLot;

        /// <summary>
        /// 库存唯一性
        /// </summary>
        private InvKey invKey;

        /// <summary>
        /// skuId
        /// </summary>
        private string skuId;
        #endregion

        #region ctor
        public SkuManualDisassemblyStockupInvDataProvide(IDisassemblyOrderRelatedData relateData,
            IAllocationInvProvide allocationInvProvide,
            DefaultAssignInvProvide assignInvProvide)
        {
            this.relateData = relateData;
            this.allocationInvProvide = allocationInvProvide;
            this.assignInvProvide = assignInvProvide;
        }
        #endregion

        /// <summary>
        /// 数据校验
        /// </summary>
        public void Validate()
        {
            CheckSkuMatch();
        }

        /// <summary>
        /// 检查sku是否匹配
        /// </summary>
        private void CheckSkuMatch()
        {
            // If the requested SKU is empty or no order was found, the check is skipped instead of
            // failing.
            if (string.IsNullOrEmpty(skuId) || relateData.GetOrder() == null)
            {
                return;
            }
            // The query in GetAssignInv always uses the order's SKU, so a different requested SKU
            // is rejected here; for example, asking for SKU B on an order for SKU A throws.
            if (skuId != relateData.GetOrder().SKU_ID)
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不一致[{4}]"), C.R("DISASSEMBLY_ID"), relateData.OrderId, C.R("SKU_ID"), skuId, relateData.GetOrder().SKU_ID));
            }
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <param name="skuId"></param>
        public void Init(string disassemblyId, string skuId)
        {
            relateData.Register(disassemblyId);
            this.skuId = skuId;
        }

        /// <summary>
        /// 设置库存信息
        /// </summary>
        /// <param name="skuLot"></param>
        /// <param name="invKey"></param>
        public void SetInvInfo(LotAttributeDTO skuLot, InvKey invKey)
        {
            this.skuLot = skuLot;
            this.invKey = invKey;
        }

        public IAssignInv GetAssignInv()
        {
            // The owner falls back to OWNER_ID only when SKU_OWNER_ID is null; an empty
            // SKU_OWNER_ID is passed as it is.
            allocationInvProvide.Init(relateData.GetOrder().SKU_OWNER_ID ?? relateData.GetOrder().OWNER_ID);
            allocationInvProvide.SetCondition(invKey);
            // The inventory key and the lot both narrow the same query before GetInvs runs.
            allocationInvProvide.SetCondition(skuLot, null, null);
            string skuId = relateData.GetOrder().SKU_ID;
            // Stock is looked up for the order's SKU, not the stored skuId field. The same
            // assignInvProvide instance is loaded and returned on every call.
            assignInvProvide.SetVinventories(allocationInvProvide.GetInvs(new List<string>() { skuId }));
            return assignInvProvide;
        }
    }
}
