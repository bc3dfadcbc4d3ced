/*
 * Provides inventory for one shipping order detail when inventory must actually be allocated, not
 * just listed. IsValid checks each allocate rule against the quantity still left to allocate,
 * through the allocate processor. InitAllocateInvOptions builds the processor options from the
 * detail, the pack id and the rotation rule id. Candidate inventory lists pass through the
 * outbound function's stock recalculation and two customization steps. The setters store the
 * outbound common method and pack id; if they are not called, null is passed on in their place.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    /// <summary>
    /// 订单明细库存分配
    /// </summary>
    public class ShippingOrderDetailAllocateInvProvide : ShippingOrderDetailInvProvideBase, IShippingOrderDetailAllocateInvProvide
    {
        /// <summary>
        /// 出库公共方法类
        /// </summary>
        private OutboundCommonMethod commonMethod;
        private string packId;

        /// <summary>
        /// Always true, so the lot-limit chain link goes on to allocate the limited inventory
        /// instead of returning it as grouped lists.
        /// </summary>
        public override bool IsNeedAllocateInv
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Public wrapper that only forwards to the base setter, so the factory can reach it
        /// through this type.
        /// </summary>
        public void SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo)
        {
            base.SetSkuReplaceInfo(allocationInfo);
        }
        /// <summary>
        /// 出库公共方法类
        /// </summary>
        public void SetOutboundCommonMethod(OutboundCommonMethod commonMethod)
        {
            this.commonMethod = commonMethod;
        }

        public ShippingOrderDetailAllocateInvProvide(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork, CacheShippingOrderRelatedData relatedData, AllocateInvProcessor allocateInvProcessor) : base(unity, unitofWork, relatedData, allocateInvProcessor)
        {
       
        }


        protected override bool IsValid(allocate_rule_detail rule)
        {
            // Validity depends on the current SurplusQty, so the same rule can pass or fail as
            // allocation reduces the remaining quantity.
            return this.allocateInvProcessor.IsValid(rule, this.SurplusQty);
        }

        protected override AllocateInvOptions InitAllocateInvOptions()
        {
            // Qty is SurplusQty at the moment of the call. PackId is null unless SetAllocatePackId
            // ran first.
            return new AllocateInvOptions()
            {
                OrderId = this.Detail.SHIPPING_ORDER_ID,
                PackId = this.packId,
                RotationRuleId = this.rotationRuleId,
                AllocateControl = this.Detail.ALLOCATE_CONTROL,
                LineId = this.Detail.LINE_ID,
                Qty = this.SurplusQty,
            };
        }

        protected override List<vinventory> Recalc(List<vinventory> vinvenroryList, allocate_rule_detail key)
        {
            // The rule key is not used here. commonMethod is null unless SetOutboundCommonMethod
            // ran before.
            return function.StockVinventory(Detail, vinvenroryList, commonMethod, unity, unitofWork, log.LogList, OrderOperationType.ALLOCATE);
        }

        protected override List<vinventory> CustomizedProcess(List<vinventory> vinvenroryList, allocate_rule_detail rule)
        {
            // Rule-level customization runs first and strategy-level customization second, using
            // the processor's current Options; each step replaces the list.
            vinvenroryList = function.AllocateCustomizedProcess(vinvenroryList, rule, unity, Detail);

            vinvenroryList = function.AllocateStrategyCustomizedProcess(vinvenroryList, rule.ALLOCATE_STRATEGY_ID, unity, this.allocateInvProcessor.Options);
            return vinvenroryList;
        }

        public void SetAllocatePackId(string packId)
        {
            this.packId = packId;
        }
    }
}
