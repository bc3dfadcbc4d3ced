/*
 * Creates an IWaveTemplateFunction from a wave template, the same type that the function's Init
 * accepts.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateFunction
{
    public interface IWaveTemplateFunctionFactory
    {
        IWaveTemplateFunction Create(wave_template template);
    }
}
