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
    }
}
