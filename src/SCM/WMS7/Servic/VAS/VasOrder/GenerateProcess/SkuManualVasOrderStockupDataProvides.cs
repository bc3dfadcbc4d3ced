/*
 * Bundles the quantity and inventory suppliers used to stock up materials for a manually chosen
 * product on a value-added-service order. The outer provider's Init registers assemblyId and the
 * SKU with the inventory supplier, gives it the lot attributes and inventory key as stock filters,
 * and gives the stock-up quantity to the quantity supplier. It must therefore run before either
 * supplier is used. The inventory supplier checks in Validate that the SKU is a detail line of the
 * registered order. In GetAssignInv it loads matching stock for that SKU under the order's owner
 * and hands it to the assigner.
 */
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.VAS.VasOrder.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Servic.VAS.VasOrder.GenerateProcess
{
    /// <summary>
    /// 手动出库单加工产品备料方案
    /// </summary>
    public class SkuManualVasOrderStockupDataProvides : IVasOrderStockupDataProvides
    {
        DefaultVasOrderDetailAssignInvDataProvide qtyDataProvide;
        SkuManualVasOrderStockupInvDataProvides invDataProvides;
        /// <summary>
        /// Both suppliers come from the caller, and the properties below return these same
        /// instances.
        /// </summary>
        public SkuManualVasOrderStockupDataProvides(DefaultVasOrderDetailAssignInvDataProvide qtyDataProvide, SkuManualVasOrderStockupInvDataProvides invDataProvides)
        {
            this.qtyDataProvide = qtyDataProvide;
            this.invDataProvides = invDataProvides;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuLot"></param>
        /// <param name="invKey"></param>
        /// <param name="stockupQty"></param>
        public void Init(string assemblyId, string skuId, LotAttributeDTO skuLot, InvKey invKey, decimal stockupQty)
        {
            // Register must run before Validate or GetAssignInv, because both read the registered
            // order through relateData.
            invDataProvides.Init(assemblyId, skuId);
            invDataProvides.SetInvInfo(skuLot, invKey);
            qtyDataProvide.Init(stockupQty);
        }
        /// <summary>
        /// 数量供应器
        /// </summary>
        public IVasOrderDetailAssignQtyDataProvide QtyDataProvide
        {
            get
            {
                // Exposes the concrete default quantity supplier through its interface.
                return qtyDataProvide;
            }
        }
        /// <summary>
        /// 库存供应器
        /// </summary>
        public IVasOrderDetailAssignInvDataProvide InvDataProvide
        {
            get
            {
                return invDataProvides;
            }
        }
    }

    /// <summary>
    /// 手动出库单加工产品备料库存数据供应器
    /// </summary>
    public class SkuManualVasOrderStockupInvDataProvides : IVasOrderDetailAssignInvDataProvide
    {
        SCM.WMS7.Service.Common.Cache.IVasOrderRelatedData relateData;
        IAllocationInvProvide allocationInvProvide;
        DefaultAssignInvProvide assignInvProvide;
        /// <summary>
        /// 批属性
        /// </summary>
        SCM.WMS7.DTO.Query.LotAttributeDTO skuLot;
        /// <summary>
        /// 库存查询关键字
        /// </summary>
        InvKey invKey;
        /// <summary>
        /// 商品
        /// </summary>
        string skuId;
        public SkuManualVasOrderStockupInvDataProvides(IVasOrderRelatedData relateData, IAllocationInvProvide allocationInvProvide, DefaultAssignInvProvide assignInvProvide)
        {
            this.relateData = relateData;
            this.allocationInvProvide = allocationInvProvide;
            this.assignInvProvide = assignInvProvide;
        }
        /// <summary>
        /// Validate checks only that the SKU appears among the order's details.
        /// </summary>
        public void Validate()
        {
            CheckSkuExist();
        }

        private void CheckSkuExist()
        {
            // Matches the first detail with this SKU. skuId is null until Init runs, so calling
            // Validate earlier only passes if some detail has a null SKU.
            var detail = relateData.GetDetails().FirstOrDefault(n => n.SKU_ID == skuId);
            if (detail is null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("VAS_ORDER_ID"), relateData.OrderId, C.R("SKU_ID"), skuId));
            }
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="skuId"></param>
        public void Init(string assemblyId, string skuId)
        {
            // After this call, GetDetails, GetOrder and OrderId read the order registered under
            // this ID.
            relateData.Register(assemblyId);
            this.skuId = skuId;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="skuLot"></param>
        /// <param name="invKey"></param>
        public void SetInvInfo(SCM.WMS7.DTO.Query.LotAttributeDTO skuLot, InvKey invKey)
        {
            // The values are only stored here; the next GetAssignInv applies them as filters.
            this.skuLot = skuLot;
            this.invKey = invKey;
        }

        /// <summary>
        /// 获取库存分配器
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        public IAssignInv GetAssignInv(vas_order_detail detail)
        {
            // Owner falls back from SKU_OWNER_ID to OWNER_ID only when the former is null; an
            // empty string is kept as it is.
            allocationInvProvide.Init((relateData.GetOrder().SKU_OWNER_ID ?? relateData.GetOrder().OWNER_ID));
            // invKey is whatever SetInvInfo stored, or null if it was never called.
            allocationInvProvide.SetCondition(invKey);
            // The lot attributes are applied after the inventory key, so the stock query is
            // narrowed by both; no tracking lot fields are passed.
            allocationInvProvide.SetCondition(skuLot, trackingLotFields: null);
            // Stock is queried for this single SKU only. The same assigner instance is refilled
            // and returned on each call.
            assignInvProvide.SetVinventories(allocationInvProvide.GetInvs(new List<string> { skuId }));
            return assignInvProvide;
        }
    }
}
