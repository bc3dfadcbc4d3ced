/*
 * Prepares a wave stock-up processor: it registers the wave id with the shared wave related data
 * and then resolves the processor from the work context.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    public class WaveStockupProcessorFactory
    {
        IWmsWorkContext unity;

        private IWaveRelatedData waveRelatedData;

        private CacheWaveTemplateData waveTemplateData;

        private CacheRuleInfo ruleInfo;

        public WaveStockupProcessorFactory(IWmsWorkContext unity, IWaveRelatedData waveRelatedData, CacheWaveTemplateData waveTemplateData, CacheRuleInfo ruleInfo)
        {
            this.unity = unity;
            this.waveRelatedData = waveRelatedData;
            this.waveTemplateData = waveTemplateData;
            this.ruleInfo = ruleInfo;
        }

        /// <summary>
        /// 创建波次备货处理器（波次单登记后）
        /// </summary>
        /// <param name="waveId">波次单</param>
        public WaveStockupProcessor CreateProcessor(string waveId)
        {
            // Register runs before Resolve, so the processor is created only after the wave is
            // registered with the related data.
            waveRelatedData.Register(waveId);
            return unity.Resolve<WaveStockupProcessor>();
        }
    }
}
