/*
 * Declares the pre-allocation application service, which extends ShippingOrderAppService and so
 * carries that service's members, adding one private repository field. Alias directives pin
 * IModelContext to the Local service interfaces, the preallocation and validation helpers to
 * SCM.WMS7.Service.Common, and the inbound grid task types to their rule namespace. Each of these
 * short names therefore resolves to that one type, even where another imported namespace offers
 * the same name. The static import exposes the shipping order operation rules provider's static
 * members without qualification.
 */
using AutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Ext;
using Quantum.FrameWorkCore.Tools;
using Quantum.Framework.Core.NetCore.SCM;
using SCM.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EnumConstant;
using SCM.WMS7.DTO.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Local.Impl;
using SCM.WMS7.Local.IService;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.RfService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.Common.Rule.OutboundGridTask;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.UI.IService;
using static SCM.WMS7.Service.Common.ApplicationService.VMI.DefaultVmiEvenHandlerProvider;
using InboundRefreshGridTask = SCM.WMS7.Service.Common.Rule.InboundGridTask.InboundRefreshGridTask;
using IBoundGridTaskSubmitStrategy = SCM.WMS7.Service.Common.Rule.InboundGridTask.IBoundGridTaskSubmitStrategy;
using static SCM.WMS7.Service.Common.DefaultShippingOrderOperationRulesProvider;
using IModelContext = SCM.WMS7.Local.IService.IModelContext;
using PreallocateOrderHelper = SCM.WMS7.Service.Common.PreallocateOrderHelper;
using OutBoundValidationHelper = SCM.WMS7.Service.Common.OutBoundValidationHelper;
using ShippingOrderValidationHelper = SCM.WMS7.Service.Common.ShippingOrderValidationHelper;


namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 分配订单相关的逻辑
    /// </summary>
    public class PreAllocationAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Left unassigned at declaration, so it stays null until set.
        /// </summary>
        private CrudRepositoryBase _repo;
        
    }
}
