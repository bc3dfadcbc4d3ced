/*
 * Application service built on AppServiceBase that carries one optional post-processor for
 * AssignTaskResult values. The processor is not passed to the constructor. It is supplied
 * afterwards through SetAdditionalProcess and stays null until then, so any consumer must allow
 * for a missing processor. The constructor only forwards the work context and unit-of-work objects
 * to the base class.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.DocHeader;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.TaskAssign;
using Quantum.FrameWorkCore.AppService;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Validation;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.TaskDispatch;
using SCM.WMS7.Service.Common.Exceptions;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Validation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.Service.Common.WorkMethod;
using SCM.WMS7.Service.Common.DocHeader.AllocationHeaderBuilde;
using SCM.WMS7.DTO.Views;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.WmsMethod;
using SCM.WMS7.Service.Common.WmsMethod.Adjust;
using SkuAssign = Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters;
using SCM.WMS7.Service.Common.SkuAssign.PickLibrary;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.PickAssign;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common.Processor.ShippingPreprocess;
using SCM.WMS7.Service.Common.Processor.AllocationProcess;
using SCM.WMS7.Service.Common.SkuAssign.Allocate;
using SCM.WMS7.Service.Common.DocHeader.AssemblyHeaderBuilder;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.Common.WmsMethod.PackageMethod;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor;
using SCM.WMS7.Service.Common.WmsMethod;
namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 分配规则-应用服务
    /// </summary>
    public class AssignTaskRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Optional processor of AssignTaskResult values; null until SetAdditionalProcess is
        /// called.
        /// </summary>
        private IDataProcessor<AssignTaskResult> additionalProcess;

        /// <summary>
        /// Replaces any processor set before; passing null clears it.
        /// </summary>
        public void SetAdditionalProcess(IDataProcessor<AssignTaskResult> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// Forwards the work context, unit of work and wrapper unchanged; no processor is set here.
        /// </summary>
        public AssignTaskRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

    }
}
