/*
 * Difference handling service for inventory comparison that passes its work context and
 * unit-of-work objects to AppServiceBase and declares nothing else.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.AllocationOptimize.OutboundOrder.Shipping;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Json;
using SCM.WMS7.DTO.Edit;
using AutoMapper;
using Quantum.Framework.Log.Grpc.Client;
using SCM.WMS7.Model.CustomModels;
using Quantum.FrameWorkCore.EFEx.QueryObject;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 差异处理服务
    /// </summary>
    public class InvCompareAppService : AppServiceBase
    {
        /// <summary>
        /// Forwards the three arguments to the base unchanged, with no null checks and no state of
        /// its own.
        /// </summary>
        public InvCompareAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
