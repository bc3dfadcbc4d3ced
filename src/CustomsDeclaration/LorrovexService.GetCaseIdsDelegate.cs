/*
 * Declares, within the partial LorrovexService class, a delegate type that takes a list of tally
 * work packing plan edit DTOs and returns a list of strings.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.SCMCloud;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Nested types default to private, so only code inside LorrovexService can name this
        /// delegate.
        /// </summary>
        delegate List<string> GetCaseIdsDelegate(List<DTO.Edit.TallyWorkPackingPlanEditDTO> packingPlans);
    }
}
