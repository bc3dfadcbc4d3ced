/*
 * Application-service layer for custom data sources: each public method wraps calls into the
 * data-source service with the unit-of-work commit pattern and turns per-record outcomes into
 * SyncResult entries. Create and Edit hold commits back with ProhibitCommit and then commit once
 * through AppServiceCommon.Commit. The three batch operations first lock every id, then fill the
 * related data for all ids, then run Init followed by the action and a commit for each id
 * separately, so one failing id leaves the others' commits in place.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting.CustomDataSource;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class CustomDataSourceAppService : AppServiceBase
    {
        /// <summary>
        /// Init(id) is called before Edit, Delete, Audit and CancelAudit, and the last three take
        /// no arguments, so this service keeps the current record between calls.
        /// </summary>
        private ICustomDataSourceService _processService;
        /// <summary>
        /// Filled once per batch with every requested id and an empty list, before any per-id work
        /// starts.
        /// </summary>
        private ICustomDataSourceRelatedData _relatedData;

        public CustomDataSourceAppService(
            IWmsWorkContext unity,
            UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap,
            ICustomDataSourceService processService,
            ICustomDataSourceRelatedData relatedData)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _processService = processService;
            _relatedData = relatedData;
        }

        /// <summary>
        /// Returns the new id by reading _processService.Order after the commit rather than
        /// Create's own return value, so it relies on Create leaving the record in Order.
        /// </summary>
        public string Create(CustomDataSourceEditDTO order)
        {
            UnitOfWorkWrap.ProhibitCommit();
            _processService.Create(order);
            AppServiceCommon.Commit(this);
            return _processService.Order.CUSTOM_DATA_SOURCE_ID;
        }
        /// <summary>
        /// All orders share one unit of work: commits are held back for the whole loop and a single
        /// commit runs after it. Each order yields exactly one result, in input order, and DATA_ID
        /// is set only on success. Example: three orders with the second failing gives [Y with id,
        /// N, Y with id].
        /// </summary>
        public List<SyncResult> Create(List<CustomDataSourceEditDTO> orders)
        {
            List<SyncResult> results = new List<SyncResult>();
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var order in orders)
            {
                SyncResult rst = new SyncResult
                {
                    IS_OK = "Y"
                };
                try
                {
                    rst.DATA_ID = _processService.Create(order);
                }
                catch (Exception ex)
                {
                    rst.IS_OK = "N";
                    rst.ERROR_MSG = ex.Message;
                }
                results.Add(rst);
            }
            AppServiceCommon.Commit(this);
            return results;
        }

        /// <summary>
        /// Init with the DTO's id runs before Edit, and both changes land in one commit.
        /// </summary>
        public void Edit(CustomDataSourceEditDTO order)
        {
            UnitOfWorkWrap.ProhibitCommit();
            _processService.Init(order.CUSTOM_DATA_SOURCE_ID);
            _processService.Edit(order);
            AppServiceCommon.Commit(this);
        }

        public List<SyncResult> DeleteAsPossible(List<string> orderIds)
        {
            // The manager is created with NoWait, while each id below is set up with
            // RetyThreeTimes before it is locked.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeleteCustomDataSource", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                // Every id is locked before any deletion starts, so the whole batch stays held for
                // the rest of the using block.
                foreach (var gid in orderIds)
                {
                    locker.Init(gid, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    locker.Lock();
                }

                List<SyncResult> syncResult = new List<SyncResult>();
                _relatedData.Fill(orderIds, new List<SCM.WMS7.Model.Models.custom_data_source>());
                // Each id commits on its own; a failure is logged with the serialized exception
                // and recorded as N without DATA_ID, so callers match results to ids by position.
                // Example: ids [a, b] with b failing gives [Y, N].
                foreach (string id in orderIds)
                {
                    try
                    {
                        _processService.Init(id);
                        _processService.Delete();
                        AppServiceCommon.Commit(this);
                        syncResult.Add(new SyncResult { IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        syncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                        LogEx.LogInfo("CustomDataSourceAppService.DeleteAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                    }
                }
                return syncResult;
            }
        }
        /// <summary>
        /// Same lock-then-loop shape as DeleteAsPossible, with its own lock name and Audit as the
        /// per-id action.
        /// </summary>
        public List<SyncResult> AuditAsPossible(List<string> orderIds)
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AuditCustomDataSource", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var gid in orderIds)
                {
                    locker.Init(gid, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    locker.Lock();
                }

                List<SyncResult> syncResult = new List<SyncResult>();
                _relatedData.Fill(orderIds, new List<SCM.WMS7.Model.Models.custom_data_source>());

                foreach (string id in orderIds)
                {
                    try
                    {
                        _processService.Init(id);
                        _processService.Audit();
                        AppServiceCommon.Commit(this);
                        syncResult.Add(new SyncResult { IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        syncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                        LogEx.LogInfo("CustomDataSourceAppService.AuditAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                    }
                }
                return syncResult;
            }
        }
        /// <summary>
        /// Same shape again with CancelAudit as the action; the lock name here is the method's own
        /// name.
        /// </summary>
        public List<SyncResult> CancelAuditAsPossible(List<string> orderIds)
        {
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CancelAuditAsPossible", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                locker.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var gid in orderIds)
                {
                    locker.Init(gid, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    locker.Lock();
                }

                List<SyncResult> syncResult = new List<SyncResult>();
                _relatedData.Fill(orderIds, new List<SCM.WMS7.Model.Models.custom_data_source>());

                foreach (string id in orderIds)
                {
                    try
                    {
                        _processService.Init(id);
                        _processService.CancelAudit();
                        AppServiceCommon.Commit(this);
                        syncResult.Add(new SyncResult { IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        syncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                        LogEx.LogInfo("CustomDataSourceAppService.CancelAuditAsPossible:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                    }
                }
                return syncResult;
            }
        }
    }
}
