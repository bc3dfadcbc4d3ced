/*
 * Assembles a two-link provider chain for a shipping order detail: the lot-limit link comes first
 * and falls back to the allocate provider, which also supplies the allocation data. Every setter
 * forwards its settings to that one provider and returns the factory, so calls can be chained.
 * Build hands back the head link. Because the factory holds a single provider and a single chain,
 * each Init and setter reconfigures those same instances, and settings made after Build still
 * reach the chain it returned.
 */
using System.Collections.Generic;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.InvProvide.ReUse;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public class ShippingOrderDetailAllocateInvProvideFactory : IShippingOrderDetailAllocateInvProvideFactory
    {
        private ShippingOrderDetailAllocateInvProvide provide;

        private ShippingOrderDetailInvLotLimitInvProvide chain;

        private IBusinessListLog log;

        public ShippingOrderDetailAllocateInvProvideFactory(ShippingOrderDetailAllocateInvProvide provide, ShippingOrderDetailInvLotLimitInvProvide chain, IBusinessListLog log)
        {
            this.provide = provide;
            this.chain = chain;
            this.log = log;

            // The provider fills two roles: SetProvide makes it the source for
            // GetAllocateInvDatas, and SetNext makes it the link GetInvs falls back to when the
            // lot-limit link does not handle the request.
            chain.SetProvide(provide);
            chain.SetNext(provide);
        }

        public IShippingOrderDetailAllocateInvProvideFactory Init(shipping_order_detail detail)
        {
            // Only the provider receives the detail here; nothing is passed to the chain link.
            provide.Init(detail);
            return this;
        }

        /// <summary>
        /// 出库方法服务
        /// </summary>
        /// <param name="function"></param>
        /// <returns></returns>
        public IShippingOrderDetailAllocateInvProvideFactory SetOutboundFunctionService(OutboundFunction function)
        {
            provide.SetOutboundFunctionService(function);
            return this;
        }

        /// <summary>
        /// 设置分配库存提供信息
        /// 如出库时分配扩展属性
        /// </summary>
        /// <param name="allocateInfoList"></param>
        /// <returns></returns>
        public IShippingOrderDetailAllocateInvProvideFactory SetAllocateInfoList(Dictionary<allocate_rule_detail, string> allocateInfoList, string rotationRuleId, string packId, decimal surplusQty)
        {
            // surplusQty goes to the provider together with the rules and the rotation rule id;
            // packId is set by a separate call on the same provider.
            provide.SetAllocateInfoList(allocateInfoList, rotationRuleId, surplusQty);
            provide.SetAllocatePackId(packId);
            return this;
        }

        /// <summary>
        /// 设置标识 是否要分配库存
        /// </summary>
        /// <param name="isAllocateInv"></param>
        /// <returns></returns>
        public IShippingOrderDetailAllocateInvProvideFactory SetAllocateInv(bool isAllocateInv)
        {
            provide.SetAllocateInv(isAllocateInv);
            return this;
        }

        /// <summary>
        /// 设置替代商品使用的替代参数
        /// </summary>
        /// <param name="allocationInfo"></param>
        /// <returns></returns>
        public IShippingOrderDetailAllocateInvProvideFactory SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo)
        {
            provide.SetSkuReplaceInfo(allocationInfo);
            return this;
        }

        /// <summary>
        /// 设置出库方法
        /// </summary>
        /// <returns></returns>
        public IShippingOrderDetailAllocateInvProvideFactory SetOutboundCommonMethod(OutboundCommonMethod commonMethod)
        {
            provide.SetOutboundCommonMethod(commonMethod);
            return this;
        }

        /// <summary>
        /// 禁用计划指定库存
        /// </summary>
        /// <returns></returns>
        public IShippingOrderDetailAllocateInvProvideFactory DisableCalculateAllocateInv()
        {
            provide.DisableCalculateAllocateInv();
            return this;
        }

        /// <summary>
        /// 设置出库明细分配重复利用库存
        /// </summary>
        /// <param name="shippingDetailAllocateReUseInv"></param>
        /// <returns></returns>
        public IShippingOrderDetailAllocateInvProvideFactory SetShippingDetailAllocateReUseInv(IShippingDetailAllocateReUseInv shippingDetailAllocateReUseInv)
        {
            provide.SetShippingDetailAllocateReUseInv(shippingDetailAllocateReUseInv);
            return this;
        }

        public IShippingOrderDetailAllocateInvProvideFactory SetLogList(List<string> logList)
        {
            // The log is initialised with the caller's list before it is handed over, and here
            // only the provider is given it.
            log.Init(logList);
            provide.SetLog(log);

            return this;
        }

        public IInvProvide Build()
        {
            // Returns the head of the chain, not the provider, so GetInvs tries the lot-limit link
            // first.
            return chain;
        }
    }
}
