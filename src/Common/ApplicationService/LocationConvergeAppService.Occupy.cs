/*
 * Marks a batch of convergence locations as occupied inside one lock manager scoped to the current
 * warehouse. Every id is locked before any of them is changed. Each id is then loaded into the one
 * shared convergence service, given the same UDF settings and occupied. A single commit at the end
 * covers the whole batch.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Dao;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;  

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LocationConvergeAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public LocationConvergeAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;

        public void Occupy(List<string> locConvergeIds, int? current = null, UDFSettingDTO udf = null)
        {
            var locationConvergeService = unity.Resolve<SCM.WMS7.Service.IService.ILocationConvergeService>();
            // The manager is created with no key; each id is supplied later through Init just
            // before its own Lock call.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocationConvergeOperationDesc>(nameof(LocationConvergeOperationDesc.LocationConvergeOccupy), null))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (string locConvergeId in locConvergeIds)
                {
                    quantumLockManager.Init(locConvergeId);
                    quantumLockManager.Lock();
                }
                // Because all ids are locked in the first loop, no location is changed while
                // another id in the batch is still unlocked.
                foreach (string locConvergeId in locConvergeIds)
                {
                    locationConvergeService.Init(locConvergeId);
                    locationConvergeService.SetUdf(udf);
                    // A null current selects the parameterless Occupy overload; otherwise its
                    // value, for example 3, is passed on as Occupy(3) for every id.
                    if (current == null)
                    {
                        locationConvergeService.Occupy();
                    }
                    else
                    {
                        locationConvergeService.Occupy(current.Value);
                    }
                }
                // With an empty list no locks are taken and nothing is occupied, yet Commit is
                // still called.
                this.Commit();
            }
        }
    }
}
