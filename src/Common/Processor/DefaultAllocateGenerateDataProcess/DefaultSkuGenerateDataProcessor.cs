/*
 * Builds outbound pick rows for one SKU of a registered shipping order. Init records the SKU, an
 * optional quantity, lot attributes and a stock key, then registers the order with the shared
 * cache. CalcAllocateQty takes the cached lines of that SKU that still have open quantity. GetInvs
 * configures the allocation stock provider with the caller's filters plus the first line's key and
 * lot. The AllocationProcessor resolved from the work context then turns those lines and that
 * stock into pick rows, allocating the total open quantity when no amount was given.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Filter.Infrastructure;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Processor.DefaultAllocateGenerateDataProcess
{
    /// <summary>
    /// 生成出库分配明细数据
    /// </summary>
    public partial class DefaultSkuGenerateDataProcessor : IGenerateShippingAllocateDetailProcess
    {
        /// <summary>
        /// 工作单元
        /// </summary>
        IWmsWorkContext unity;
        /// <summary>
        /// 缓存出库订单相关数据-
        /// </summary>
        CacheShippingOrderRelatedData relatedData;
        /// <summary>
        /// 分配库存提供者
        /// </summary>
        SCM.WMS7.Service.Inv.AllocationInvProvide.IAllocationInvProvide allocationInvProvide;
        /// <summary>
        /// 物料编号
        /// </summary>
        string skuId;
        /// <summary>
        /// 过滤批次信息
        /// </summary>
        LotAttributeDTO skuLot;
        /// <summary>
        /// 过滤库存
        /// </summary>
        InvKey invKey;
        /// <summary>
        /// 分配数量
        /// </summary>
        decimal? allocateQty;

        public DefaultSkuGenerateDataProcessor(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, SCM.WMS7.Service.Inv.AllocationInvProvide.IAllocationInvProvide allocationInvProvide)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.allocationInvProvide = allocationInvProvide;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="allocateQty"></param>
        /// <param name="invKey"></param>
        /// <param name="skuLot"></param>
        public void Init(string shippingOrderId, string skuId, decimal? allocateQty = null, LotAttributeDTO skuLot = null, InvKey invKey = null)
        {
            // Every field is overwritten, so omitted optional arguments reset allocateQty, skuLot
            // and invKey to null on a reused instance.
            this.skuId = skuId;
            this.allocateQty = allocateQty;
            this.skuLot = skuLot;
            this.invKey = invKey;

            relatedData.Register(shippingOrderId);
        }

        /// <summary>
        /// 获取过滤后数据
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            // CalcAllocateQty is virtual, so a subclass override changes what this returns.
            return CalcAllocateQty();
        }

        /// <summary>
        /// The pick rows of the order's open lines of the SKU on the stock GetInvs finds for them, for the given quantity or all that
        /// is open (as DefaultSkuConditionGenerateDataProcessor calculates them).
        /// </summary>
        protected virtual List<ShippingPickDetailQueryDTO> CalcAllocateQty()
        {
            // Lines whose available quantity is zero or negative are dropped before anything is
            // allocated.
            var details = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(relatedData.GetDetails(this.skuId), n => n.GetOrderAvailableQty() > 0));
            CheckHasDetails(details);
            // Stock is looked up only once, from the first remaining line, and that single stock
            // list serves all lines; the empty check above guarantees that details[0] exists.
            var invs = GetInvs(details[0]);
            // With no quantity given, the open amounts are summed: lines with 3 and 5 open
            // allocate 8, while an explicit allocateQty of 4 allocates 4.
            return unity.Resolve<OrderProcessor.AllocationProcessor>().GenerateShippingPickDetails(details, invs, allocateQty ?? System.Linq.Enumerable.Sum(details, n => n.GetOrderAvailableQty()), true);
        }

        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private List<vinventory> GetInvs(shipping_order_detail detail)
        {
            // The provider is initialised with the line's SKU owner when that is set, otherwise
            // with the line's owner.
            allocationInvProvide.Init(detail.SKU_OWNER_ID ?? detail.OWNER_ID);
            // The caller's filters from Init are applied first, the stock key and then the lot
            // attributes, and are passed even when Init left them null.
            allocationInvProvide.SetCondition(invKey);
            allocationInvProvide.SetCondition(skuLot, null);

            //如果我想从详细里面拿明细批次然后指定一个库存区间过滤来做定向出库，需要定义一个对生产批有匹配的对象
            InvKey invKeyDetail = new InvKey();
            invKeyDetail.Extend(detail);

            // The lot attributes stored for this line are mapped into a LotAttributeDTO, and the
            // line's vendor is written onto it before it is set as the last lot condition.
            var shippingDetailLot = this.relatedData.GetDetailLot(detail.LINE_ID);
            //转到LotAttributeDTO
            var lotDTO = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<
                shipping_detail_lot,
                LotAttributeDTO>(shippingDetailLot);
            lotDTO.VENDOR_ID = detail.VENDOR_ID;

            allocationInvProvide.SetCondition(invKeyDetail);
            allocationInvProvide.SetCondition(lotDTO, null);
            // Only this SKU is requested from the provider.
            return allocationInvProvide.GetInvs(new List<string>() { this.skuId });
        }
        /// <summary>
        /// 检查是否有满足条件的订单明细
        /// </summary>
        private void CheckHasDetails(List<shipping_order_detail> details)
        {
            if (details.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]没有满足条件的订单明细"), Quantum.FrameWorkCore.WebUI.C.R("物料"), this.skuId));
            }
        }
    }
}
