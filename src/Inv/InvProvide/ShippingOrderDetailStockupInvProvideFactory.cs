/*
 * Wires the stockup inventory chain and configures it for one order detail. The constructor makes
 * the lot-limit link use the stockup provider both as its data source and as its next link. Init
 * and the fluent setters forward configuration to that single provider instance and return the
 * factory for chaining. Build returns the same lot-limit link each time, so one factory configures
 * one detail at a time.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.QtyKindLimit;
using SCM.WMS7.Service.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public class ShippingOrderDetailStockupInvProvideFactory : IShippingOrderDetailStockupInvProvideFactory
    {
        /// <summary>
        /// 库存生成器
        /// </summary>
        private ShippingOrderDetailStockupInvProvide provide;
        /// <summary>
        /// 批次种类限制
        /// </summary>
        private ShippingOrderDetailInvLotLimitInvProvide chain;
        /// <summary>
        /// 日志
        /// </summary>
        private IBusinessListLog log;
        public ShippingOrderDetailStockupInvProvideFactory(ShippingOrderDetailStockupInvProvide provide,
            ShippingOrderDetailInvLotLimitInvProvide chain,
            IBusinessListLog log)
        {
            this.provide = provide;
            this.chain = chain;
            this.log = log;

            // The provider serves both as the source the link reads inventory from and as the next
            // link in the chain.
            chain.SetProvide(provide);
            chain.SetNext(provide);
        }

        public IShippingOrderDetailStockupInvProvideFactory Init(shipping_order_detail detail)
        {
            provide.Init(detail);
            return this;
        }

        public IShippingOrderDetailStockupInvProvideFactory SetOutboundFunctionService(OutboundFunction function)
        {
            provide.SetOutboundFunctionService(function);
            return this;
        }

        public IShippingOrderDetailStockupInvProvideFactory SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, string packId, decimal surplusQty)
        {
            // The pack id goes through a separate setter rather than with the other allocation
            // info.
            provide.SetAllocateInfoList(allocateInfoList, rotationRuleId, surplusQty);
            provide.SetAllocatePackId(packId);
            return this;
        }

        public IShippingOrderDetailStockupInvProvideFactory SetOtherStockups(List<shipping_stockup_detail> otherStockupInfo)
        {
            provide.SetOtherStockups(otherStockupInfo);
            return this;
        }

        public IShippingOrderDetailStockupInvProvideFactory SetStockRuleTrackFields(List<string> stockupfields)
        {
            provide.SetStockRuleTrackFields(stockupfields);
            return this;
        }

        public IShippingOrderDetailStockupInvProvideFactory SetLogList(List<string> logList)
        {
            // The log is bound to the given list before it is handed to the provider.
            log.Init(logList);
            provide.SetLog(log);
            return this;
        }

        public IInvProvide Build()
        {
            // Returns the lot-limit link as the head of the chain, not the provider itself.
            return this.chain;
        }

        public IShippingOrderDetailStockupInvProvideFactory SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo)
        {
            provide.SetSkuReplaceInfo(allocationInfo);
            return this;
        }
    }
}
