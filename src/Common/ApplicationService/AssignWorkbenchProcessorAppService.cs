/*
 * Application service on AppServiceBase with no state or operations of its own; its only member is
 * a constructor that passes the work context, unit of work and unit-of-work wrapper to the base
 * class.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.AppService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Assign;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Views;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor.DefaultProvides;
using SCM.WMS7.Service.Common.WmsMethod;
using SCM.WMS7.Service.IService;
using SkuAssign = Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 选择工作台-应用服务
    /// </summary>
    public class AssignWorkbenchProcessorAppService : AppServiceBase
    {


        /// <summary>
        /// Stores nothing locally; the base class owns all three arguments.
        /// </summary>
        public AssignWorkbenchProcessorAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }


    }
}
