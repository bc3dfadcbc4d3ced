/*
 * Declares the quality-check application service as an AppServiceBase subclass that holds one
 * private repository field. Its using directives bring in the DTO, model, rule, cache and outbound
 * namespaces.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Ext;
using Quantum.Framework.Core.NetCore.SCM;
using SCM.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EnumConstant;
using SCM.WMS7.DTO.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Local.Impl;
using SCM.WMS7.Local.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.RfService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Manager;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.OutboundOpt;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 质检操作相关的逻辑
    /// </summary>
    public class QcAppService : AppServiceBase
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        private CrudRepositoryBase _repo;

       
    }
}
