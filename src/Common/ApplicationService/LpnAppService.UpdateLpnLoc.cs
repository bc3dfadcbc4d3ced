/*
 * Moves an LPN record to another location. Under a lock keyed on the LPN id and scoped to the
 * current warehouse, it loads the LPN, confirms the target location exists, then writes the new
 * position and commits. Both lookup services are resolved once in the constructor and reused.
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
    public class LpnAppService : AppServiceBase
    {
        private SCM.WMS7.Service.IService.ILpnService service;
        private SCM.WMS7.Service.IService.ILocationService locationService;
        public LpnAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            service = unity.Resolve<SCM.WMS7.Service.IService.ILpnService>();
            locationService = unity.Resolve<SCM.WMS7.Service.IService.ILocationService>();
        }
        public void UpdateLpnLoc(string lpnId, string lpnLoc)
        {
            // Only the LPN id is locked; the target location is checked for existence but not
            // locked.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LpnOperationDesc>(nameof(LpnOperationDesc.LpnOperationUpdate), lpnId))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
                lpn lpn = service.Get(lpnId);
                // Both checks run before anything is staged, so a bad LPN id or location code
                // throws a BusinessException with no change made.
                if (lpn == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]未查询到托盘信息"), C.R("LPN_ID"), lpnId));
                }
                if (locationService.Get(lpnLoc) == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]未查询到货位信息"), C.R("LOC"), lpnLoc));
                }
                unitOfWorkWrap.ProhibitCommit();
                // PALLET_POSITION receives the location code exactly as passed in, the same string
                // that was looked up above.
                lpn.PALLET_POSITION = lpnLoc;
                this.Commit();
            }
        }
    }
}
