/*
 * Application-layer entry points for slotting adjustment orders. Each public method does four
 * things in turn: it takes a warehouse-scoped lock where the method uses one, points the shared
 * ISlottingAdjProcessService at an order with Init, runs one process step (create, edit, edit
 * detail, update location, delete, close or confirm), and then commits through
 * AppServiceCommon.Commit. The process service keeps the current order between calls, so Init must
 * come before any step that acts on an existing order. Batch methods wrap each item's work in
 * try/catch and report outcomes as SyncResult entries instead of throwing, logging the serialized
 * exception.
 */
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.SlottingAdj;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using System;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SlottingAdjAppService : AppServiceBase
    {
        /// <summary>
        /// Holds the order being worked on. Init loads it by SLOTTING_ADJ_ID and Create starts a
        /// new one, and the other steps used here act on whichever order was last set this way.
        /// </summary>
        private ISlottingAdjProcessService _processService;
        /// <summary>
        /// Bulk cache that DeleteAsPossible and CloseAsPossible fill with all requested order IDs
        /// before their per-order loops; DeleteAsPossible takes the details to delete from it.
        /// </summary>
        private CacheSlottingAdjRelatedData _relatedData;

        public SlottingAdjAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, ISlottingAdjProcessService processService, CacheSlottingAdjRelatedData relatedData)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _processService = processService; _relatedData = relatedData;
        }

        /// <summary>
        /// No Init is needed because Create starts a new order. The returned ID is read from the
        /// process service's Order after Commit, so it is the ID of the order that Create produced.
        /// </summary>
        public string CreatOrder(SlottingAdjEditDTO order)
        {
            // ProhibitCommit runs before the process step and AppServiceCommon.Commit after it; if
            // the step throws, Commit is never reached and the exception goes to the caller.
            UnitOfWorkWrap.ProhibitCommit();
            _processService.Create(order);
            AppServiceCommon.Commit(this);
            return _processService.Order.SLOTTING_ADJ_ID;
        }

        public string EditOrder(SlottingAdjEditDTO order)
        {
            UnitOfWorkWrap.ProhibitCommit();
            // Loads the stored order named by the DTO's SLOTTING_ADJ_ID, so Edit changes that
            // order.
            _processService.Init(order.SLOTTING_ADJ_ID);
            _processService.Edit(order);
            AppServiceCommon.Commit(this);
            return _processService.Order.SLOTTING_ADJ_ID;
        }

        public void EditDetail(SlottingAdjDetailEditDTO detail)
        {
            // The lock is keyed on the detail GUID under the same "EditSlottingAdjDetail" name
            // that BatchUpdateToLoc uses, so both paths share a key for one detail. The using
            // block disposes the lock on exit, including when an exception escapes.
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("EditSlottingAdjDetail", detail.GUID))
            {
                // The lock is scoped to the current warehouse, taken from the work context, before
                // Lock is called.
                @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                @lock.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                _processService.Init(detail.SLOTTING_ADJ_ID);
                _processService.EditDetail(detail);
                AppServiceCommon.Commit(this);
            }
        }

        /// <summary>
        /// Each detail goes through EditDetail on its own, with its own lock and commit, so earlier
        /// successes stay committed when a later detail fails. Results follow input order, one per
        /// detail: IS_OK "Y", or "N" with the exception message. An empty list returns an empty
        /// result.
        /// </summary>
        public List<SyncResult> BatchEditDetail(List<SlottingAdjDetailEditDTO> details)
        {
            var result = new List<SyncResult>();
            foreach (var detail in details)
            {
                try
                {
                    this.EditDetail(detail);
                    result.Add(new SyncResult()
                    {
                        IS_OK = "Y"
                    });
                }
                catch (Exception ex)
                {
                    this.UnitOfWorkWrap.Reset();
                    LogEx.LogInfo("SlottingAdjAppService.BatchEditDetail:" + JsonConvert.JsonSerializer(ex));
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N", ERROR_MSG = ex.Message
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same lock key and commit-per-item pattern as EditDetail, but inline for each
        /// item. A failure calls Reset, logs the exception and adds an "N" entry, and then the loop
        /// continues with the next item.
        /// </summary>
        public List<SyncResult> BatchUpdateToLoc(List<UpdateSlottingAdjDetailToLocDTO> detailToLocInfos)
        {
            var result = new List<SyncResult>();
            foreach (var detailToLoc in detailToLocInfos)
            {
                try
                {
                    using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("EditSlottingAdjDetail", detailToLoc.GUID))
                    {
                        @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                        @lock.Lock();
                        this.UnitOfWorkWrap.ProhibitCommit();
                        this._processService.Init(detailToLoc.SLOTTING_ADJ_ID);
                        this._processService.UpdateToLoc(detailToLoc);
                        result.Add(new SyncResult()
                        {
                            IS_OK = "Y"
                        });
                        AppServiceCommon.Commit(this);
                    }
                }
                catch (Exception ex)
                {
                    this.UnitOfWorkWrap.Reset();
                    LogEx.LogInfo("SlottingAdjAppService.BatchUpdateToLoc:" + JsonConvert.JsonSerializer(ex));
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N", ERROR_MSG = ex.Message
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Locks every order ID first, then fills the related-data cache for all orders in one
        /// call, and only then deletes order by order. For each order, every detail that GetDetails
        /// returns is deleted by GUID before the order itself, and each order is committed
        /// separately, so one failure leaves the others done; results follow input order.
        /// </summary>
        public List<SyncResult> DeleteAsPossible(List<string> orderIds)
        {
            var result = new List<SyncResult>();
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("DeleteSlottingAdjOrder"))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var orderId in orderIds)
                {
                    // Init re-targets the one lock manager at this order ID with three retries
                    // before Lock, so all orders are locked before any deletion starts.
                    @lock.Init(orderId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    @lock.Lock();
                }
                _relatedData.Fill(orderIds, new List<slotting_adj>(), new List<slotting_adj_detail>(), new List<slotting_adj_status>());
                foreach (var orderId in orderIds)
                {
                    try
                    {
                        _processService.Init(orderId);
                        foreach (var detail in _relatedData.GetDetails())
                        {
                            _processService.DeleteDetail(detail.GUID);

                        }
                        _processService.Delete();
                        AppServiceCommon.Commit(this);
                        result.Add(new SyncResult()
                        {
                            IS_OK = "Y"
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N", ERROR_MSG = ex.Message
                        });
                        LogEx.LogInfo("SlottingAdjAppService.DeleteAsPossible:" + JsonConvert.JsonSerializer(ex));
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// One lock covers the whole order under "OperationSlottingAdjOrder" with three retries,
        /// and one Init serves all GUIDs. Each GUID then gets its own
        /// ProhibitCommit/DeleteDetail/Commit cycle, so details already deleted stay committed if a
        /// later GUID fails. Results follow the order of guids.
        /// </summary>
        public List<SyncResult> DeleteDetailAsPossible(string orderId, List<string> guids)
        {
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("OperationSlottingAdjOrder", orderId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                @lock.Lock();
                var result = new List<SyncResult>();
                _processService.Init(orderId);
                foreach (var guid in guids)
                {
                    try
                    {
                        UnitOfWorkWrap.ProhibitCommit();
                        _processService.DeleteDetail(guid);
                        AppServiceCommon.Commit(this);
                        result.Add(new SyncResult()
                        {
                            IS_OK = "Y"
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N", ERROR_MSG = ex.Message
                        });
                        LogEx.LogInfo("SlottingAdjAppService.DeleteDetailAsPossible:" + JsonConvert.JsonSerializer(ex));
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Has the same shape as DeleteAsPossible: it locks every order first and fills the cache
        /// once. It then runs Init, Close and Commit for each order separately, collecting a "Y" or
        /// "N" result per order.
        /// </summary>
        public List<SyncResult> CloseAsPossible(List<string> orderIds)
        {
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("CloseSlottingAdjOrder", null, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var orderId in orderIds)
                {
                    @lock.Init(orderId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    @lock.Lock();
                }
                var result = new List<SyncResult>();
                _relatedData.Fill(orderIds, new List<slotting_adj>(), new List<slotting_adj_detail>(), new List<slotting_adj_status>());
                foreach (var orderId in orderIds)
                {
                    try
                    {
                        _processService.Init(orderId);
                        _processService.Close();
                        AppServiceCommon.Commit(this);
                        result.Add(new SyncResult()
                        {
                            IS_OK = "Y"
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N", ERROR_MSG = ex.Message
                        });
                        LogEx.LogInfo("SlottingAdjAppService.CloseAsPossible:" + JsonConvert.JsonSerializer(ex));
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Confirms one order under a lock keyed on its ID. Any exception from Confirm or Commit
        /// reaches the caller, since no result list is kept here.
        /// </summary>
        public void Confirm(string id)
        {
            using (var @lock = QuantumLockManagerProxy.GetQuantumLockManager("ConfirmSlottingAdjOrder", id))
            {
                @lock.SetWhId(CommonMethod.GetWhGid(this.Unity));
                @lock.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                _processService.Init(id);
                _processService.Confirm();
                AppServiceCommon.Commit(this);
            }
        }
    }
}
