/*
 * Builds the standard preload chain for a set of order lines: SKU data, then the SKUs' stock, then
 * whatever location preloaders the component factory selects. Each child is initialised before it
 * is added. The factory's Init must come before CreateInstance, because CreateInstance reads the
 * filter components that Init loads. Calling this class's PreLoad then runs the children in that
 * order.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    /// <summary>
    /// 默认预处理处理器
    /// </summary>
    public class DefaultPreLoadProcessor : CompositePreLoadProcessor
    {
        private readonly SkuPreLoadProcessor skuPreLoadProcessor;
        private readonly SkuInvPreLoadProcessor skuInvPreLoadProcessor;
        private readonly ComponentPreLoadProcessorFactory filterComponentPreLoadProcessorFactory;

        public DefaultPreLoadProcessor(SkuInvPreLoadProcessor skuInvPreLoadProcessor, SkuPreLoadProcessor skuPreLoadProcessor, ComponentPreLoadProcessorFactory filterComponentPreLoadProcessorFactory)
        {
            this.skuPreLoadProcessor = skuPreLoadProcessor;
            this.skuInvPreLoadProcessor = skuInvPreLoadProcessor;
            this.filterComponentPreLoadProcessorFactory = filterComponentPreLoadProcessorFactory;
        }

        public void Init(List<shipping_order_detail> details, IAllocationInvProvide provide)
        {
            this.skuPreLoadProcessor.Init(details);
            this.skuInvPreLoadProcessor.Init(provide, details);
            this.filterComponentPreLoadProcessorFactory.Init(details, provide);
            this.Add(this.skuPreLoadProcessor);
            this.Add(this.skuInvPreLoadProcessor);
            // The factory returns its composite, and that composite is added here as a single
            // child.
            this.Add(this.filterComponentPreLoadProcessorFactory.CreateInstance());
        }

    }
}
