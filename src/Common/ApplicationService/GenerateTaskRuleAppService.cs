/*
 * Task constraint service whose only member is a constructor that forwards the work context and
 * both unit-of-work objects to AppServiceBase. It adds no fields or operations of its own, so
 * everything it can do comes through the base type it extends.
 */
using Quantum.Framework.Log.Grpc.Client;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using System.Dynamic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Json;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Config;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.TaskAssign;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using GenerateTaskRuleQueryDTO = SCM.WMS7.DTO.Query.GenerateTaskRuleQueryDTO;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Result;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using Quantum.Applications.QuantumLock;
using Quantum.Applications.QuantumLock.Grpc.Client;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 任务约束服务
    /// </summary>
    public class GenerateTaskRuleAppService : AppServiceBase
    {
        /// <summary>
        /// Passes the three dependencies straight to the base constructor without checking them for
        /// null here, and keeps no copies of its own; an instance holds only what the base holds.
        /// </summary>
        public GenerateTaskRuleAppService(
           IWmsWorkContext unity,
           UnitOfWork<Model.Models.scmwmsContext> unitOfWork,
           UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
