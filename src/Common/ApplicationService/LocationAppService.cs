/*
 * Changes a storage location's status while holding a lock keyed by the location code and scoped
 * to the current warehouse. This lets status changes to the same location run one at a time, and a
 * missing location ends the call before anything is written.
 */
using MySqlConnector;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebAPI.LogicService;
using Quantum.FrameWorkCore.WebAPI.Message;
using Quantum.FrameWorkCore.WebAPI.OData;
using Quantum.FrameWorkCore.WebApi.Service.CRUD;
using Quantum.FrameWorkCore.WebApi.Service.Export;
using Quantum.FrameWorkCore.WebUI;

using AutoMapper;
using AutoMapper.QueryableExtensions;
using SCM.WMS7.DTO.Display;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LocationAppService:AppServiceBase
    {
        private ILocationService service;

        /// <summary>
        /// 更新库位状态（加锁）
        /// </summary>
        public void UpdateLocStatus(string loc, string destStatus)
        {
            // Only updates to the same location code contend for this lock, and the warehouse id
            // is set on it before Lock is called.
            using (var ln = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocationOperationDesc>("LocationOperationUpdate", loc))
            {
                ln.SetWhId(CommonMethod.GetWhGid(this.Unity));
                ln.Lock();
                var location = service.Get(loc);
                if (location == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]未查询到货位信息"), C.R("LOC"), loc));
                }
                unitOfWork.ProhibitCommit();
                location.STATUS = destStatus;
                // The read, the change and the commit all happen inside the using block, so the
                // lock manager is disposed only after Commit returns.
                this.Commit();
            }
        }
    }
}
