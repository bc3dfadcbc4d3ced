/*
 * Changes the status of one storage location under a lock keyed on its code. The lock is scoped to
 * the current warehouse and taken first. The location is then loaded and must exist, and only
 * after that is the new status written and committed. The location service is resolved once in the
 * constructor and reused by the method.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.Enum;
using AutoMapper;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Filter;
using SCM.Contract.Mobile.Model.Response;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LocationAppService : AppServiceBase
    {
        private SCM.WMS7.Service.IService.ILocationService service;
        public LocationAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            service = unity.Resolve<SCM.WMS7.Service.IService.ILocationService>();
        }
        public void UpdateLocStatus(string loc, string destStatus)
        {
            // The lock is requested for this operation and this location code, and it is held for
            // the whole using block, which disposes the manager even when an exception leaves it.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocationOperationDesc>(nameof(LocationOperationDesc.LocationOperationUpdate), loc))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                location location = service.Get(loc);
                if (location == null)
                {
                    // A missing location stops here, before any change is staged, so nothing is
                    // committed.
                    throw new BusinessException(string.Format(C.R("{0}[{1}]未查询到货位信息"), C.R("LOC"), loc));
                }
                unitOfWorkWrap.ProhibitCommit();
                // destStatus is stored exactly as given; no check on its value is made here.
                location.STATUS = destStatus;
                this.Commit();
            }
        }
    }
}
