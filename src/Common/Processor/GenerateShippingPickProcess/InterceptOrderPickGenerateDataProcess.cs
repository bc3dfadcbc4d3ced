/*
 * Holds setup state for this pick-data process: Init keeps an optional QueryModel filter and
 * registers the order ID with the shared CacheShippingOrderRelatedData, and the class holds
 * nothing beyond that state.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.DynamicSearch.Helpers;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    public class InterceptOrderPickGenerateDataProcess : IGenerateShippingPickDetailProcess
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        private QueryModel filter;
        public InterceptOrderPickGenerateDataProcess(
            IWmsWorkContext unity,
            CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }
        public void Init(string shippingOrderId, QueryModel filter = null)
        {
            // Stays null when no filter is passed.
            this.filter = filter;

            relatedData.Register(shippingOrderId);
        }
    }
}
