/*
 * Applies receipt sign-off requests one item at a time: creating a sign, editing a sign, or
 * cancelling the signs for a list of history GUIDs. Each public method resolves one
 * ReceiptSignService. For each item it takes a named lock scoped to the warehouse and the history
 * GUID, calls ProhibitCommit, rebinds the service with Init, runs the operation and calls Commit.
 * A failing item does not stop the loop: its exception is caught, logged and turned into an "N"
 * result. The returned list holds at most one "Y" entry, for the first success, plus one "N" entry
 * per failure, in the order the outcomes occur.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.GuidEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.TimeEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ServiceProxy;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReceipDetailHistorytSignAppService : IAppService
    {
        /// <summary>
        /// Used to resolve ReceiptSignService and to look up the warehouse id that each lock
        /// carries.
        /// </summary>
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public ReceipDetailHistorytSignAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        public UnitOfWork<scmwmsContext> UnitOfWork => unitOfWork;
        /// <summary>
        /// All three methods read UnitOfWorkWrap through this property before each item's service
        /// work.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => unitOfWorkWrap;
        /// <summary>
        /// 回单签收
        /// </summary>
        public List<SyncResult> CreateReceiptSignAsPossible(List<CreateReceiptSignApiDTO> ReceiptSingDatas)
        {
            // For example, with three items where the second fails: item 1 adds Y and sets the
            // flag, item 2 adds N with its message and data, and item 3 succeeds but adds nothing,
            // giving [Y, N].
            List<SyncResult> syncResult = new List<SyncResult>();
            // Set after the first success so later successes add no further entry, which means the
            // count of "Y" entries does not tell how many items succeeded.
            var syncResultIsOK = false;
            // An empty list returns an empty result without resolving the service, while a null
            // list throws NullReferenceException on Count.
            if (ReceiptSingDatas.Count == 0)
                return syncResult;

            // Resolved once and reused for every item; Init on each pass rebinds it to that item's
            // history GUID and receipt id.
            var service = this.unity.Resolve<ReceiptSignService>();
           
            foreach (var ReceiptSingData in ReceiptSingDatas)
            {
                try
                {
                    // The lock is keyed by the operation name plus the history GUID. Edits use the
                    // same "CreateReceiptSign" name, so a create and an edit on one GUID wait on
                    // each other, while cancels use a different name. Dispose runs at the end of
                    // the using on success and on exception alike.
                    using (var redisLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateReceiptSign", ReceiptSingData.RECEIPT_HISTORY_GUID))
                    {
                        // Set before Lock() is called, so the lock taken carries the current
                        // warehouse id.
                        redisLock.SetWhId(CommonMethod.GetWhGid(this.unity));
                        redisLock.Lock();

                        // Called for every item before any service work; the item's changes then
                        // go through the single this.Commit() below.
                        UnitOfWorkWrap.ProhibitCommit();

                        // Callers may send only the flat fields, and the edit DTO is then built
                        // from RECEIPT_ID, RECEIPT_HISTORY_GUID, SIGN_QTY and SIGN_DATE. This
                        // mutates the input object, so a failure entry's DATA and the logged
                        // request show the filled SingData.
                        if (ReceiptSingData.SingData == null)
                        {
                            ReceiptSingData.SingData = new DTO.Edit.ReceiptSignDetailEditDTO()
                            {
                                RECEIPT_ID = ReceiptSingData.RECEIPT_ID,
                                RECEIPT_HISTORY_GUID = ReceiptSingData.RECEIPT_HISTORY_GUID,
                                SIGN_QTY = ReceiptSingData.SIGN_QTY,
                                SIGN_DATE = ReceiptSingData.SIGN_DATE
                            };
                        }

                        // Init comes before CreateSign so the service works on this item's GUID
                        // and receipt rather than the previous item's.
                        service.Init(ReceiptSingData.RECEIPT_HISTORY_GUID, ReceiptSingData.RECEIPT_ID);
                        service.CreateSign(ReceiptSingData.SingData);

                        // Reached only when Init and CreateSign return normally; if either throws,
                        // this item gets no commit and control goes to the catch.
                        this.Commit();

                        if (syncResultIsOK == false)
                        {
                            syncResult.Add(new SyncResult()
                            {
                                IS_OK = "Y",
                            });
                            syncResultIsOK = true;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // One entry per failed item, carrying the exception message and the input item
                    // itself.
                    syncResult.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                        DATA = ReceiptSingData
                    });
                    // Each failure writes two log lines: the serialized request and the serialized
                    // exception.
                    LogEx.LogInfo($"回单签收失败,Request:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ReceiptSingData)}");
                    LogEx.LogInfo($"回单签收失败:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)}");
                }
            }
            return syncResult;
        }
        /// <summary>
        /// 回单签收修改
        /// </summary>
        public List<SyncResult> EditReceiptSignAsPossible(List<CreateReceiptSignApiDTO> ReceiptSingDatas)
        {
            // Same flow as CreateReceiptSignAsPossible, including the flag that allows at most one
            // "Y" entry, but the prepared DTO goes to EditSign.
            List<SyncResult> syncResult = new List<SyncResult>();
            var syncResultIsOK = false;
            if (ReceiptSingDatas.Count == 0)
                return syncResult;

            var service = this.unity.Resolve<ReceiptSignService>();
           
            foreach (var ReceiptSingData in ReceiptSingDatas)
            {
                try
                {
                    // Shares the create path's lock name, so edits and creates on one history GUID
                    // run one at a time.
                    using (var redisLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreateReceiptSign", ReceiptSingData.RECEIPT_HISTORY_GUID))
                    {
                        redisLock.SetWhId(CommonMethod.GetWhGid(this.unity));
                        redisLock.Lock();

                        UnitOfWorkWrap.ProhibitCommit();

                        if (ReceiptSingData.SingData == null)
                        {
                            ReceiptSingData.SingData = new DTO.Edit.ReceiptSignDetailEditDTO()
                            {
                                RECEIPT_ID = ReceiptSingData.RECEIPT_ID,
                                RECEIPT_HISTORY_GUID = ReceiptSingData.RECEIPT_HISTORY_GUID,
                                SIGN_QTY = ReceiptSingData.SIGN_QTY,
                                SIGN_DATE = ReceiptSingData.SIGN_DATE
                            };
                        }

                        service.Init(ReceiptSingData.RECEIPT_HISTORY_GUID, ReceiptSingData.RECEIPT_ID);
                        // Runs after Init as in the create path; a throw here skips Commit and
                        // yields an "N" entry.
                        service.EditSign(ReceiptSingData.SingData);

                        this.Commit();

                        if (syncResultIsOK == false)
                        {
                            syncResult.Add(new SyncResult()
                            {
                                IS_OK = "Y",
                            });
                            syncResultIsOK = true;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    syncResult.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                        DATA = ReceiptSingData
                    });
                    // Writes the same log text as the create path, so only the logged request body
                    // separates a failed edit from a failed create.
                    LogEx.LogInfo($"回单签收失败,Request:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ReceiptSingData)}");
                    LogEx.LogInfo($"回单签收失败:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)}");
                }
            }

            return syncResult;
        }
        /// <summary>
        /// 取消
        /// </summary>
        public List<SyncResult> CancelReceiptSig(string receiptId, List<string> receiptHistoryGuids)
        {
            // Cancels the signs for several history GUIDs that all belong to one receiptId; each
            // GUID is locked, cancelled and committed separately.
            List<SyncResult> syncResult = new List<SyncResult>();
            var syncResultIsOK = false;
            // An empty GUID list returns an empty result, while a null list throws
            // NullReferenceException on Count.
            if (receiptHistoryGuids.Count == 0)
                return syncResult;

            var service = this.unity.Resolve<ReceiptSignService>();
           
            foreach (var receiptHistoryGuid in receiptHistoryGuids)
            {
                try
                {
                    // Uses its own lock name, separate from the one shared by create and edit.
                    using (var redisLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CancelReceitpSign", receiptHistoryGuid))
                    {
                        redisLock.SetWhId(CommonMethod.GetWhGid(this.unity));
                        redisLock.Lock();

                        UnitOfWorkWrap.ProhibitCommit();
                        // Init pairs the shared receiptId with each GUID; CancelReceiptSig takes
                        // no argument and acts on what Init set.
                        service.Init(receiptHistoryGuid, receiptId);
                        service.CancelReceiptSig();

                        this.Commit();

                        if (syncResultIsOK == false)
                        {
                            syncResult.Add(new SyncResult()
                            {
                                IS_OK = "Y",
                            });
                            syncResultIsOK = true;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Here DATA is the failed GUID string rather than a DTO.
                    syncResult.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                        DATA = receiptHistoryGuid
                    });
                    LogEx.LogInfo($"回单签收取消失败,Request:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(receiptHistoryGuid)}");
                    LogEx.LogInfo($"回单签收取消失败:{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)}");
                }
            }

            return syncResult;
        }
    }
}
