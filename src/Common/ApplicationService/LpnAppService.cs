/*
 * Application service for pallets that moves a pallet to another location under a warehouse-scoped
 * lock keyed by the pallet id. UpdateLpnLoc checks that both the pallet and the target location
 * exist before writing the new position. A missing record therefore ends the call with a
 * BusinessException before Commit is reached.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebAPI.Export;
using Quantum.FrameWorkCore.WebAPI.LogicService;
using Quantum.FrameWorkCore.WebAPI.Message;
using Quantum.FrameWorkCore.WebAPI.OData;
using Quantum.FrameWorkCore.WebApi.Service.CRUD;
using Quantum.FrameWorkCore.WebApi.Service.Export;
using Quantum.FrameWorkCore.WebUI;

using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebAPI.Controller.Attribute;
using SCM.WMS7.Model.Repository;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using AutoMapper;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.ExchangeDataLib;
using SCM.WMS7.Service.Common.Other;
using SCM.WMS7.Service.Common;

using SCM.WMS7.Service.Common.OperationStepTask;
using SCM.WMS7.Service.Common.OperationStepTaskHandler;
using AutoMapper.QueryableExtensions;
using Quantum.FrameWorkCore.BaseDTO;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Extention;
using Quantum.FrameWorkCore.WebUI.BusLogic;
using Quantum.FrameWorkCore.Log;
using static SCM.WMS7.Service.Common.FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Storage.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 托盘 应用程序服务类，提供WEBAPI授权访问服务
    /// </summary>
    public class LpnAppService : AppServiceBase
    {
        /// <summary>
        /// Looks up pallets by id, while locationService checks that the target location code
        /// exists.
        /// </summary>
        private ILpnService service;
        private ILocationService locationService;

        /// <summary>
        /// 更新托盘库位（加锁）
        /// </summary>
        public void UpdateLpnLoc(string lpnId, string lpnLoc)
        {
            // Only the pallet id is locked. The target location is checked for existence but not
            // locked, so moves of different pallets into one location do not wait on each other.
            using (var ln = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LpnOperationDesc>("LpnOperationUpdate", lpnId))
            {
                ln.SetWhId(CommonMethod.GetWhGid(this.Unity));
                ln.Lock();
                var lpn = service.Get(lpnId);
                if (lpn == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]未查询到托盘信息"), C.R("LPN_ID"), lpnId));
                }
                var location = locationService.Get(lpnLoc);
                if (location == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]未查询到货位信息"), C.R("LOC"), lpnLoc));
                }
                this.unitOfWork.ProhibitCommit();
                // The stored position is the location code exactly as passed in, once
                // locationService.Get has found it.
                lpn.PALLET_POSITION = lpnLoc;
                this.Commit();
            }
        }
    }
}
