/*
 * Application service that holds six processing collaborators and two private helpers. The
 * collaborators are not taken by the constructor; each is injected after construction through its
 * own setter. A field stays null until its setter is called, and the setters accept null without
 * complaint, so callers must configure every collaborator they depend on before use. CheckHasData
 * turns an empty list of data to process into a BusinessException, and SendMessage forwards to
 * AppServiceCommon using this service's Unity context.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AppService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.TaskDispatch;
using SCM.WMS7.DTO.Views;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.WmsMethod;
using SCM.WMS7.Service.IService;
using SkuAssign = Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters;
using System.Collections;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class AssemblyAppService : AppServiceBase
    {
        private IAssemblyStockupDataProvides stockupProvides;
        private IShippingAllocateDetailGenerateStockupConfirmProcess generateStockupConfirmProcess;
        private IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess;
        private IGenerateAssemblyDetailListProcessor generateAssemblyDetailListProcessor;
        private IAssemblyDetailBuildLotProcess assemblyDetailBuildLotProcess;
        private IGenerateAssemblySerialDetailProcessor generateAssemblySerialDetailProcessor;



        public AssemblyAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void SetStockupDataProvides(IAssemblyStockupDataProvides stockupProvides)
        {
            this.stockupProvides = stockupProvides;
        }

        /// <summary>
        /// Stores its argument in generateStockupConfirmProcess, whatever the parameter name
        /// suggests; a later call replaces the earlier value.
        /// </summary>
        public void SetGenerateStockupConfirmDataProcess(IShippingAllocateDetailGenerateStockupConfirmProcess generateShippingAllocateDetailProcess)
        {
            this.generateStockupConfirmProcess = generateShippingAllocateDetailProcess;
        }

        public void SetGenerateShippingPickDetailProcess(IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess)
        {
            this.generateShippingAllocateDetailProcess = generateShippingAllocateDetailProcess;
        }

        public void SetGenerateAssemblyDetailListProcess(IGenerateAssemblyDetailListProcessor generateAssemblyDetailListProcessor)
        {
            this.generateAssemblyDetailListProcessor = generateAssemblyDetailListProcessor;
        }

        /// <summary>
        /// Fills the assemblyDetailBuildLotProcess field, not a field named after "additional
        /// process".
        /// </summary>
        public void SetAssemblyAdditionalProcess(IAssemblyDetailBuildLotProcess assemblyDetailBuildLotProcess)
        {
            this.assemblyDetailBuildLotProcess = assemblyDetailBuildLotProcess;
        }

        public void SetGenerateAssemblySerialDetailProcessor(IGenerateAssemblySerialDetailProcessor generateAssemblySerialDetailProcessor)
        {
            this.generateAssemblySerialDetailProcessor = generateAssemblySerialDetailProcessor;
        }

        /// <summary>
        /// Throws a BusinessException when the list is empty, with a message that names the
        /// assembly id in brackets; a non-empty list passes silently. A null list fails on Count
        /// with a NullReferenceException instead.
        /// </summary>
        private void CheckHasData(string assemblyId, IList processDataIds)
        {
            if (processDataIds.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有需要处理的数据"), C.R("ASSEMBLY_ID"), assemblyId));
            }
        }

        /// <summary>
        /// Hands the work context held by the base class to AppServiceCommon.SendMessage.
        /// </summary>
        private void SendMessage()
        {
            AppServiceCommon.SendMessage(Unity);
        }
    }
}
