using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateFunction
{
    /// <summary>
    /// 波次模板方法工厂
    /// </summary>
    public class WaveTemplateFunctionFactory : IWaveTemplateFunctionFactory
    {
        /// <summary>
        /// Kept so functions can be resolved from the work context when created.
        /// </summary>
        private IWmsWorkContext iocContext;

        public WaveTemplateFunctionFactory(IWmsWorkContext iocContext)
        {
            this.iocContext = iocContext;
        }

        /// <summary>The function of the wave template (the SKU similarity function, the only one there is), initialised with the template.</summary>
        public IWaveTemplateFunction Create(SCM.WMS7.Model.Models.wave_template template)
        {
            var function = iocContext.Resolve<SkuSimilarityFunction>();
            function.Init(template);
            return function;
        }
    }
}
