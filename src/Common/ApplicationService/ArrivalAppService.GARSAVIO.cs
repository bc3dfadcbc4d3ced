/*
 * Declares the sealed arrival application service, which takes its behaviour from AppServiceBase
 * and adds one private repository field; its summary ties inbound master data to arrival
 * forecasts. The alias directives bind InboundRefreshGridTask and IBoundGridTaskSubmitStrategy to
 * the inbound grid task types, even where another imported namespace offers a type of the same
 * name.
 */
using AutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Ext;
using Quantum.FrameWorkCore.Tools;
using Quantum.Framework.Core.NetCore.SCM;
using SCM.Configration.Service.IService;
using SCM.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EnumConstant;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Work.Edit;
using SCM.WMS7.Local.Impl;
using SCM.WMS7.Local.IService;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.Proxy.Config;
using SCM.WMS7.RfService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Rule.OutboundGridTask;
using SCM.WMS7.Service.IService;
using SCM.WMS7.UI.IService;
using static SCM.WMS7.Service.Common.DefaultAllotStrategyProvider;
using InboundRefreshGridTask = SCM.WMS7.Service.Common.Rule.InboundGridTask.InboundRefreshGridTask;
using IBoundGridTaskSubmitStrategy = SCM.WMS7.Service.Common.Rule.InboundGridTask.IBoundGridTaskSubmitStrategy;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 入库的 主数据来源于入库预报
    /// </summary>
    public sealed class ArrivalAppService : AppServiceBase
    {
        /// <summary>
        /// Declared without an initializer, so it holds null until something assigns it.
        /// </summary>
        private CrudRepositoryBase repo;
      
    }
}
