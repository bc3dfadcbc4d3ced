/*
 * Picks the pre-allocation processor for a wave. It registers the wave and its template in the
 * injected caches, reads the template's pre-allocation rule id and looks up that rule. It returns
 * a processor from the work context only when the rule's level code equals one specific strategy
 * string. Every other path returns null, so callers must treat null as having no pre-allocation
 * processor. The injected caches stay registered to this wave after the call.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    /// <summary>
    /// 波次预分配处理器工厂类
    /// </summary>
    public class WavePreAllocateProcessorFactory
    {
        private IWaveRelatedData waveRelatedData;

        private CacheWaveTemplateData waveTemplateData;

        private CacheRuleInfo ruleInfo;

        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">工作单元</param>
        /// <param name="waveRelatedData">波次单相关 缓存数据</param>
        /// <param name="waveTemplateData">波次模板相关 缓存数据</param>
        /// <param name="ruleInfo">规则相关 缓存数据</param>
        public WavePreAllocateProcessorFactory(Quantum.Framework.IWmsWorkContext unity, IWaveRelatedData waveRelatedData, CacheWaveTemplateData waveTemplateData, CacheRuleInfo ruleInfo)
        {
            this.unity = unity;
            this.waveRelatedData = waveRelatedData;
            this.waveTemplateData = waveTemplateData;
            this.ruleInfo = ruleInfo;
        }

        /// <summary>
        /// 创建波次预分配处理器
        /// </summary>
        /// <param name="waveId">波次单</param>
        public IWavePreAllocateProcessor CreateProcessor(string waveId)
        {
            IWavePreAllocateProcessor processor = null;
            // When no wave matches the id, null is returned and the template cache is left
            // untouched.
            waveRelatedData.Register(waveId);
            if (waveRelatedData.GetOrder() == null)
            {
                return processor;
            }

            //波次模板
            waveTemplateData.Register(waveRelatedData.GetOrder().WAVE_TEMPLATE_ID);
            var waveTemp = waveTemplateData.GetWaveTemplate();
            //如果没有波次模板 或者 没有配置预分配策略
            if (waveTemp == null || string.IsNullOrEmpty(waveTemp.PRE_ALLOCATE_RULE_ID))
            {
                return processor;
            }
            //获取预分配策略 根据波次模板上的预分配规则ID
            var preAllo = ruleInfo.GetPreAllocateRule(waveTemp.PRE_ALLOCATE_RULE_ID);
            // A missing rule gives a null level through the null-conditional operator, so the test
            // is false and null is returned; string == compares ordinally and is case-sensitive.
            if (preAllo?.PREALLOCATE_LEVEL_SC == "SOLVIRIAAllocateStrategy")
            {
                // The processor comes from the work context as it is; the factory passes it no
                // wave data.
                var result = unity.Resolve<CustomsDeclaration.solviria.WaveAllocate.WavePreAllocateProcessor>();
                return result;
            }
            return processor;
        }
    }
}
