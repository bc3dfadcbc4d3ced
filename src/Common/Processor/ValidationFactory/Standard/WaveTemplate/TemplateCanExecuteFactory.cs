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
        /// <summary>
        /// Only the work context is kept; this factory builds nothing else from the shown state.
        /// </summary>
        private IWmsWorkContext unity;

        public TemplateCanExecuteFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
