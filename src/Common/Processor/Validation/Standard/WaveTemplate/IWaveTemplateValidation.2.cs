/*
 * Validation for a wave template, set up by its id.
 */
using Quantum.Framework.EFEx.PolicyCheck;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.WaveTemplate
{
    public interface IWaveTemplateValidation : IValidation
    {
        void Init(string waveTemplateId);
    }
}
