/*
 * Rejects a wave template that is not active. Init registers the template id with the template
 * cache. Valid throws a BusinessException naming that id unless IS_ACTIVE equals "Y". The string
 * comparison is ordinal and case-sensitive, so "y" or any other value counts as not active.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using System;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.WaveTemplate
{
    /// <summary>
    /// 波次模板是否可用
    /// </summary>
    public class TemplateAvailableValidation : IWaveTemplateValidation
    {
        private CacheWaveTemplateData waveTemplateData;

        public TemplateAvailableValidation(CacheWaveTemplateData waveTemplateData)
        {
            this.waveTemplateData = waveTemplateData;
        }

        public void Init(string waveTemplateId)
        {
            waveTemplateData.Register(waveTemplateId);
        }

        public void Valid(object data)
        {
            if (!waveTemplateData.GetWaveTemplate().IS_ACTIVE.Equals("Y"))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"),
                    C.R("WAVE_TEMPLATE_ID"), waveTemplateData.WaveTemplateId));
            }
        }
    }
}
