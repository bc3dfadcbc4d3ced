/*
 * Stores the work context, the wave-related data, the wave template cache and the rule cache
 * passed to its constructor in private fields.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    public class WavePreAllocateProcessorFactory
    {
        private IWaveRelatedData waveRelatedData;
        private CacheWaveTemplateData waveTemplateData;
        private CacheRuleInfo ruleInfo;
        private IWmsWorkContext unity;

        /// <summary>
        /// No argument is checked for null; each value is stored exactly as given.
        /// </summary>
        public WavePreAllocateProcessorFactory(IWmsWorkContext unity, IWaveRelatedData waveRelatedData, CacheWaveTemplateData waveTemplateData
            , CacheRuleInfo ruleInfo)
        {
            this.unity = unity;
            this.waveRelatedData = waveRelatedData;
            this.waveTemplateData = waveTemplateData;
            this.ruleInfo = ruleInfo;
        }


    }
}
