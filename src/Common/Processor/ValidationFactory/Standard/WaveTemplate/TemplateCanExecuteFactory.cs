/*
 * Builds a composite validation for running a wave template from an existence check and an
 * availability check, both reading one shared cached template dataset.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.WaveTemplate;

namespace SCM.WMS7.Service.Common.Processor.ValidationFactory.Standard.WaveTemplate
{
    /// <summary>
    /// 波次模板验证器工厂
    /// </summary>
    public class TemplateCanExecuteFactory : IValidationFactory
    {
        private IWmsWorkContext unity;

        public TemplateCanExecuteFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// Must be set through SetTemplateId before Build; otherwise both checks are initialised
        /// with null.
        /// </summary>
        private string templateId;

        public TemplateCanExecuteFactory SetTemplateId(string templateId)
        {
            this.templateId = templateId;
            return this;
        }

        /// <summary>The template must exist and be active.</summary>
        public Processor.IValidation Build()
        {
            // Resolved once per Build call so both checks read the same cached data; the existence
            // check is added ahead of the availability check.
            var waveTemplateData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheWaveTemplateData>();
            var exists = new TemplateExistsValidation(waveTemplateData);
            exists.Init(templateId);
            var available = new TemplateAvailableValidation(waveTemplateData);
            available.Init(templateId);
            var validation = new Validation.CompositeValidation();
            validation.Add(exists);
            validation.Add(available);
            return validation;
        }
    }
}
