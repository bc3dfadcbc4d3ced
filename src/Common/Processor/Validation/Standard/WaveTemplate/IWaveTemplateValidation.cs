/*
 * An IValidation that is set up for one wave template through the template id string passed to
 * Init.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.WaveTemplate
{
    public interface IWaveTemplateValidation : IValidation
    {
        /// <summary>
        /// 初始化方法
        /// </summary>
        void Init(string waveTemplateId);
    }
}
