/*
 * Application service for standard operating time records and their detail rows, handing the work
 * to IStandardOperatingTimeService resolved from the work context. Every write follows the same
 * sequence: UnitOfWorkWrap.ProhibitCommit, the service call, UnitOfWorkWrap.ResetCommit, then
 * AppServiceCommon.Commit, so ResetCommit is reached only when the service call returned.
 * Single-record methods take a warehouse-scoped lock and let exceptions reach the caller. List
 * methods handle each item in its own try/catch, call Reset on failure and carry on.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using SCM.WMS7.Service.AnalysisOptimize.StandardOperatingTime;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using System;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class StandardOperatingTimeAppService : AppServiceBase
    {
        public StandardOperatingTimeAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // The service is resolved once per instance from the work context rather than
            // injected, and every method reuses it.
            this.service = unity.Resolve<IStandardOperatingTimeService>();
        }

        private IStandardOperatingTimeService service;

        /// <summary>
        /// Items are created and committed one at a time, without a lock. Only failures produce a
        /// SyncResult, carrying the failing DTO in DATA, so an empty result means every item was
        /// created.
        /// </summary>
        public List<SyncResult> ImportStandardOperatingTime(List<StandardOperatingTimeEditDTO> datas)
        {
            var result = new List<SyncResult>();
            foreach (var data in datas)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    service.Create(data);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                }
                catch (System.Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult()
                    {
                        DATA = data, ERROR_MSG = ex.Message, IS_OK = "N"
                    });
                }
            }
            return result;
        }

        public string Create(StandardOperatingTimeEditDTO data)
        {
            // The lock key joins step and type with a bar: a step of "S1" and a type of "T1" give
            // the key "S1|T1", so creates for the same pair share that key.
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("Create", data.WSWH_STEP + "|" + data.WSWH_TYPE))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                @lock.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var id = service.Create(data);
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
                return id;
            }
        }

        public void Edit(StandardOperatingTimeEditDTO data)
        {
            // Locks on the record's WSWH_ID rather than the step/type pair that Create uses.
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("Edit", data.WSWH_ID))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                @lock.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                service.Edit(data);
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
            }
        }

        public string CreateDetail(StandardWorkingHoursDetailEditDTO detail)
        {
            // Detail writes lock on the parent WSWH_ID, not on the detail, using the
            // WorkHourOprationDesc-typed lock with one retry. As a result, two creates for details
            // under the same header share a key.
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager<WorkHourOprationDesc>("CreateDetail", detail.WSWH_ID, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(unity));
                @lock.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var id = service.CreateDetail(detail);
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
                return id;
            }
        }

        public void EditDetail(StandardWorkingHoursDetailEditDTO detail)
        {
            // As in CreateDetail, the key is the header's WSWH_ID, here under the "EditDetail"
            // name.
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager<WorkHourOprationDesc>("EditDetail", detail.WSWH_ID, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(unity));
                @lock.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                service.EditDetail(detail);
                UnitOfWorkWrap.ResetCommit();
                AppServiceCommon.Commit(this);
            }
        }

        /// <summary>
        /// For each ID, the details are deleted before the header, all inside one commit per ID. A
        /// failing ID is reset, logged and reported as "N" while the remaining IDs continue;
        /// results follow input order, one per ID.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> ids)
        {
            var result = new List<SyncResult>();
            foreach (var id in ids)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    service.GetDetails(id);
                    service.DeleteDetails(id);
                    service.Delete(id);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N", ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("StandardOperatingTimeAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex));
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same per-item pattern as DeleteAsPossible to single detail rows identified
        /// by GUID.
        /// </summary>
        public List<SyncResult> DeleteDetailsAsPossible(List<string> guidIds)
        {
            var result = new List<SyncResult>();
            foreach (var guidId in guidIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    service.GetDetail(guidId);
                    service.DeleteDetail(guidId);
                    UnitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N", ERROR_MSG = ex.Message
                    });
                    LogEx.LogInfo("StandardOperatingTimeAppService.DeleteDetailsAsPossible:" + JsonConvert.JsonSerializer(ex));
                }
            }
            return result;
        }
    }
}
