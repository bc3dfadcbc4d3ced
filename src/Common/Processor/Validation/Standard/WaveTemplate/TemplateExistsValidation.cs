/*
 * Fails when a wave template cannot be found. Init registers the template id with the cached
 * template data. Valid reads the template the cache resolves for that id and throws a
 * BusinessException naming the id when GetWaveTemplate returns null.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.WaveTemplate
{
    /// <summary>
    /// 波次模板是否存在
    /// </summary>
    public class TemplateExistsValidation : IWaveTemplateValidation
    {
        private CacheWaveTemplateData waveTemplateData;

        public TemplateExistsValidation(CacheWaveTemplateData waveTemplateData)
        {
            this.waveTemplateData = waveTemplateData;
        }

        public void Init(string waveTemplateId)
        {
            waveTemplateData.Register(waveTemplateId);
        }

        public void Valid(object data)
        {
            if (waveTemplateData.GetWaveTemplate() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"),
                    C.R("WAVE_TEMPLATE_ID"), waveTemplateData.WaveTemplateId));
            }
        }
    }
}
