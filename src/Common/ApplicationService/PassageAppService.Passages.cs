/*
 * Creates, edits, deletes and changes the status of warehouse passages through IPassageService,
 * guarding each change with a named lock keyed by passage id and scoped to the current warehouse.
 * The list methods give each passage its own lock and commit. On failure they reset the
 * unit-of-work wrapper, log the error and record N, then move on, so one failing passage leaves
 * the others' commits in place. ModifyPassageStatus locks every listed passage before changing any
 * and commits them together. ModifyPassageAndLocStatus also updates the passage's locations.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.ICS;
using SCM.Contract.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Provider;
using SCM.WMS7.Service.Sys;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class PassageAppService : AppServiceBase
    {
        private CrudRepositoryBase repo;

        public PassageAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        public List<SyncResult> CreatePassage(List<PassageEditDTO> passageDatas)
        {
            var results = new List<SyncResult>();
            var service = Unity.Resolve<IPassageService>();

            foreach (var passageData in passageDatas)
            {
                try
                {
                    // The lock is named CreatePassage and keyed by the passage id, with its
                    // warehouse set before Lock. The using block disposes it after the commit, or
                    // when an exception leaves the block.
                    using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreatePassage",
                        Convert.ToString(passageData.PASSAGE_ID)))
                    {
                        qlm.SetWhId(CommonMethod.GetWhGid(this.Unity));
                        qlm.Lock();
                        this.UnitOfWorkWrap.ProhibitCommit();
                        service.Create(passageData);
                        this.Commit();
                        results.Add(new SyncResult() { IS_OK = "Y" });
                    }
                }
                catch (Exception e)
                {
                    // Reset is called on the wrapper before the next passage is tried. Only create
                    // failures carry the offending DTO in DATA; edit and delete failures return
                    // just the message.
                    this.UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", DATA = passageData, ERROR_MSG = e.Message });
                    LogExExt.LogFullException("创建巷道失败:", e);
                }
            }
            return results;
        }

        public List<SyncResult> EditPassage(List<PassageEditDTO> passageDatas)
        {
            var results = new List<SyncResult>();
            var service = Unity.Resolve<IPassageService>();
            foreach (var passageData in passageDatas)
            {
                try
                {
                    // Edits use the UpdatePassage name, which both status methods also use.
                    using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdatePassage",
                        Convert.ToString(passageData.PASSAGE_ID)))
                    {
                        qlm.SetWhId(CommonMethod.GetWhGid(this.Unity));
                        qlm.Lock();
                        this.UnitOfWorkWrap.ProhibitCommit();
                        service.Edit(passageData);
                        this.Commit();
                        results.Add(new SyncResult() { IS_OK = "Y" });
                    }
                }
                catch (Exception e)
                {
                    this.UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogExExt.LogFullException("更新巷道失败:", e);
                }
            }
            return results;
        }

        public List<SyncResult> DeletePassage(List<decimal> passageIds)
        {
            var results = new List<SyncResult>();
            var service = Unity.Resolve<IPassageService>();
            foreach (var passageId in passageIds)
            {
                try
                {
                    using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeletePassage",
                        Convert.ToString(passageId)))
                    {
                        qlm.SetWhId(CommonMethod.GetWhGid(this.Unity));
                        qlm.Lock();
                        this.UnitOfWorkWrap.ProhibitCommit();
                        service.Delete(passageId);
                        this.Commit();
                        results.Add(new SyncResult() { IS_OK = "Y" });
                    }
                }
                catch (Exception e)
                {
                    this.UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = e.Message });
                    LogExExt.LogFullException("删除巷道失败:", e);
                }
            }
            return results;
        }

        public void ModifyPassageStatus(List<decimal> passageIds, String status)
        {
            // One lock manager is created without an id and re-initialised for each passage, so
            // every passage is locked before ProhibitCommit and before any status is written.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdatePassage"))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var passageId in passageIds)
                {
                    qlm.Init(Convert.ToString(passageId));
                    qlm.Lock();
                }
                this.UnitOfWorkWrap.ProhibitCommit();
                var service = Unity.Resolve<IPassageService>();
                // One DTO, with a single REPORTING_DATE from the local clock, is reused for all
                // passages, so every passage in the call gets the same status and timestamp.
                var entityDto = new PassageStatusDTO()
                {
                    STATUS = status,
                    REPORTING_DATE = DateTime.Now
                };
                foreach (var passageId in passageIds)
                {
                    // ModifyPassageStatus takes no id, so Init must be called with each passage
                    // before it.
                    service.Init(passageId);
                    service.ModifyPassageStatus(entityDto);
                }
                // One commit covers all passages, and an exception from any of them leaves the
                // method before Commit runs.
                this.Commit();
            }
        }

        public void ModifyPassageAndLocStatus(decimal passageId, PassageStatusDTO entityDto)
        {
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdatePassage", Convert.ToString(passageId)))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(this.Unity));
                qlm.Lock();
                this.UnitOfWorkWrap.ProhibitCommit();
                var service = Unity.Resolve<IPassageService>();
                service.Init(passageId);
                service.ModifyPassageStatus(entityDto);
                var serviceLoc = Unity.Resolve<ILocationService>();
                // Locations are updated by passage id with the same STATUS string as the passage,
                // inside the same unit of work.
                serviceLoc.ModifyLocStatusByPassage(passageId, entityDto.STATUS);
                // Unlike the other methods here, this commit passes SendEventMessage.
                this.Commit(SendEventMessage);
            }
        }
    }
}
