using SCM.WMS7.Model.Models;
using Quantum.FrameWork;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.SampledStrategy
{
    public partial class ShippingStockupWholeCaseDetailSampledStrategy : SampledStrategyDefault<wave_stockup_lpn_sampled_dtl>
    {
        private IWmsWorkContext unity;
        public ShippingStockupWholeCaseDetailSampledStrategy(IWmsWorkContext unity)
        {
            // The parameterless base constructor is used, so GetRate always returns 0 for this
            // strategy.
            this.unity = unity;

        }

        /// <summary>The whole-case lines to sample: as many, taken at random, as the sampling rate asks of all the lines.</summary>
        public override System.Collections.Generic.List<wave_stockup_lpn_sampled_dtl> RandomFetch(System.Collections.Generic.List<wave_stockup_lpn_sampled_dtl> allData)
        {
            return FetchRandom(allData, GetRandomNumByRate(allData.Count, GetRate()));
        }
    }
}
