/*
 * Runs one batch billing pass over eleven kinds of warehouse documents and returns a text log of
 * what happened. For each kind that execType selects, it reads records still flagged IS_BILLING ==
 * "N" that meet that kind's status and quantity rules, oldest CREATED_DATE first. It narrows them
 * with the optional QueryModel filter and keeps at most takeCount. Database kinds then lock each
 * document, map the rows to edit DTOs, split the DTOs into at most threadCount chunks and pass
 * each chunk to ThreadCreateInvoice through MultiTaskFactory, logging each returned string. The
 * kinds run one after another in a fixed order, each inside its own try blocks, so an error in one
 * is logged and the next still runs. The outgoing-report kind reads its rows from a remote service
 * chosen by a setting and takes no lock.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.ViewModel;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.CommonModels;
using FunctionStatusProxyService;
using System.Text;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ImportExport;
using SCM.WMS7.DTO.Json;
using SCM.WMS7.DTO.MobileDto;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System.Linq.Expressions;
using SCM.WMS7.Proxy.CustomsDeclaration;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {


        /// <summary>
        /// 账单汇总
        /// </summary>
        /// <returns></returns>
        public string CreateInvoice(WHConfigQueryDTO whconfig, int takeCount = 100, string execType = "", QueryModel queryModel = null, decimal threadCount = 10)
        {
            // Errors caught inside each section are appended here instead of being thrown, so the
            // caller learns about successes and failures from the returned text.
            var strResult = new StringBuilder();
            // GetUnityContainer takes whconfig by ref, so whconfig may refer to another object
            // after this call. Every later use of whconfig, including each ThreadCreateInvoice
            // call, sees the value as it stands after this line.
            var UnityContainer = UnityTool.GetUnityContainer(ref whconfig);
            // RegWHConfig is called on this container before any repository below is resolved from
            // it.
            RegWHConfig(UnityContainer, whconfig);
            //计费对象
            CrudRepository<v_receipt_list> _ReceiptRepository = UnityContainer.Resolve<CrudRepository<v_receipt_list>>();
            // Kinds with their own entity or view type get a typed repository here. Assembly,
            // disassembly, VAS and load orders use the generic GetQueryableByQuery on the untyped
            // _Repository instead.
            CrudRepository<v_shipping_list> _ShippingRepository = UnityContainer.Resolve<CrudRepository<v_shipping_list>>();
            CrudRepository<inv_move> _MoveRepository = UnityContainer.Resolve<CrudRepository<inv_move>>();
            CrudRepository<inv_transfer> _TransferRepository = UnityContainer.Resolve<CrudRepository<inv_transfer>>();
            CrudRepository<inv_otransfer> _OtransferRepository = UnityContainer.Resolve<CrudRepository<inv_otransfer>>();
            CrudRepository<inv_count> _CountRepository = UnityContainer.Resolve<CrudRepository<inv_count>>();
            // _Repository also provides the receipt entity lookup that the receipt section uses to
            // refresh the charge and rate object ids.
            CrudRepositoryBase _Repository = UnityContainer.Resolve<CrudRepositoryBase>();

            // The login user and the session id are read once here, on the calling thread. They
            // are passed as arguments to every ThreadCreateInvoice call, including the calls that
            // MultiTaskFactory runs.
            var _loginUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            // Dynamic LINQ ordering string used by every database section. Oldest rows come first,
            // so Take keeps the earliest records. Example: with 250 unbilled receipts and
            // takeCount 100, the 100 oldest are billed in this run and the other 150 wait for a
            // later call.
            var sortInfo = "CREATED_DATE ASC";
            // ReceiptList is filled here; each of the other ten lists is assigned just before its
            // own section. All eleven must be non-null when the check at the end reads their
            // Count, whether or not their section ran.
            List<v_receipt_list> ReceiptList = new List<v_receipt_list>();
            List<v_shipping_list> ShippingList;
            List<inv_move> MoveList;
            List<inv_transfer> TransferList;
            List<inv_otransfer> OTransferList;
            List<inv_count> CountList;
            List<assembly_order> AssemblyList;
            List<disassembly_order> DisassemblyList;
            List<vas_order> VasOrderList;
            List<load_order> LoadList;
            List<OgReportEditDTO> OgReport;
            // Sections are chosen by execType. Null or empty runs every section. Otherwise
            // execType is split on commas and a section runs only if one piece equals its name
            // exactly. Pieces are neither trimmed nor case-folded, so "RECEIPT,SHIPPING" runs both
            // sections, while "RECEIPT, SHIPPING" runs only the receipt section.
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("RECEIPT"))
            {
                // These two statements sit outside the try below. An exception raised while
                // building the query leaves CreateInvoice instead of being written to the log.
                var receiptQueryable = _ReceiptRepository.GetQueryableByQuery(m => true);
                // A receipt qualifies when it is unbilled, has a received quantity above zero and
                // has one of four statuses: Received, Qc, Putaway or Closed. The query is not
                // executed until ToList below.
                var receiptOrdered = receiptQueryable.Where(q => q.IS_BILLING == "N"
                    && q.TOTAL_RECEIVED_QTY > 0
                    && (q.RECEIPT_STATUS_SC == SCM.WMS7.DTO.Enum.ReceiptStatus.Received || q.RECEIPT_STATUS_SC == SCM.WMS7.DTO.Enum.ReceiptStep.Qc || q.RECEIPT_STATUS_SC == SCM.WMS7.DTO.Enum.ReceiptStep.Putaway || q.RECEIPT_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed)).OrderBy(sortInfo);
                try
                {
                    // FilterSearch turns the caller's QueryModel into an extra predicate; null
                    // means no extra filter. The predicate is applied before Take, so takeCount
                    // counts only matching rows. Example: if 40 receipts pass the filter and
                    // takeCount is 100, all 40 are fetched.
                    var filter = FilterSearch<v_receipt_list>(queryModel);
                    if (filter != null)
                    {
                        ReceiptList = receiptOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        ReceiptList = receiptOrdered.Take(takeCount).ToList();
                    }
                    // Locking, mapping and billing happen only when at least one row was fetched.
                    // With no rows, this section adds nothing to the log.
                    if (ReceiptList != null && ReceiptList.Count > 0)
                    {
                        // Gets a lock manager under a receipt-specific name. All per-document
                        // locks below go through this one object, which the finally block
                        // disposes.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingReceiptCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            // Ties the lock manager to the warehouse id read from the same
                            // container that supplied the repositories.
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            // Ids are made distinct so that a receipt id appearing on several
                            // fetched rows is locked only once.
                            var docs = ReceiptList.Select(s => s.RECEIPT_ID).Distinct().ToList();
                            // The expiry grows linearly with the number of distinct documents.
                            // Example: 25 receipts give 25 * 60000 = 1,500,000.
                            lockManager.SetExpireTime(docs.Count * 60000);
                            // Each id is upper-cased before Init, so ids that differ only in case
                            // share one lock key. Init sets RetyThreeTimes for each id before its
                            // Lock. If any Lock throws, the remaining ids are not locked, the
                            // finally still disposes the manager, the outer catch logs the message
                            // and no receipt is billed in this run.
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            // Appends a line that carries the number of fetched rows as its format
                            // argument.
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000192."), ReceiptList.Count));
                            var rdataList = new List<ReceiptEditDTO>();
                            // AutoMapper fills rdataList with one ReceiptEditDTO per fetched view
                            // row, in the same order.
                            WmsAutoMapper.Mapper.Map(ReceiptList, rdataList);
                            try
                            {
                                // The same distinct receipt ids as docs above, used here as the
                                // key set for the entity lookup.
                                var receiptids = ReceiptList.Select(s => s.RECEIPT_ID).Distinct().ToList();
                                //解决多线程更新时一个线程update有CHARGE_OBJECT_ID,RATE_OBJECT_ID,对另外一个线程的update更新操作进行覆盖
                                var tempreceiptList = _Repository.GetByQuery<receipt>(r => receiptids.Contains(r.RECEIPT_ID), true, false);
                                // Sets CHARGE_OBJECT_ID and RATE_OBJECT_ID on every DTO from the
                                // stored receipt entity, so the workers get those two values from
                                // the receipt entity rather than from the mapped view row. First
                                // throws if an id has no matching entity. The catch below logs
                                // that exception and skips the whole receipt batch.
                                rdataList.ForEach(f =>
                                {
                                    f.CHARGE_OBJECT_ID = tempreceiptList.First(t => t.RECEIPT_ID == f.RECEIPT_ID).CHARGE_OBJECT_ID;
                                    f.RATE_OBJECT_ID = tempreceiptList.First(t => t.RECEIPT_ID == f.RECEIPT_ID).RATE_OBJECT_ID;
                                });
                                // threadCount is decimal, so Count / threadCount is not truncated,
                                // and Math.Ceiling rounds it up to get the chunk size. Example: 25
                                // DTOs with threadCount 10 give 2.5, so chunks of 3. A threadCount
                                // of 0 throws DivideByZeroException, which the catch below writes
                                // to the log.
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                // Builds at most threadCount chunks, skipping dataCount * i DTOs
                                // each time. Example with 25 DTOs in chunks of 3: i = 0..7 give
                                // eight chunks of 3, i = 8 skips 24 and gets the last DTO, and i =
                                // 9 skips 27, finds nothing and ends the loop. So there can be
                                // fewer than threadCount chunks, and no chunk is empty.
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    // ToList<Object> upcasts the typed DTOs. Every section then
                                    // passes the same List<List<Object>> shape to
                                    // ThreadCreateInvoice, whatever its DTO type.
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // MultiTaskFactory.GetResult runs the lambda once per chunk. Each
                                // call passes whconfig, the literal tag "RECEIPT", the chunk and
                                // the captured user and session to ThreadCreateInvoice. The single
                                // returned string is wrapped in an array, and each string that
                                // comes back becomes one log line.
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "RECEIPT", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Errors from refreshing the charge fields, chunking or billing
                                // land here and are logged with the serialized exception. The
                                // locks are still disposed in the finally below, and the shipping
                                // section still runs.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000193"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            // The manager is disposed whether the locking, mapping and billing
                            // above finished or threw.
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Outer catch for errors in the filter, the fetch and the locking. It keeps
                    // only the exception message plus a semicolon, then execution moves on to the
                    // shipping section.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Assigned before the selection test, so the final count check reads an empty list
            // when execType skips this section.
            ShippingList = new List<v_shipping_list>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("SHIPPING"))
            {
                var shippingQueryable = _ShippingRepository.GetQueryableByQuery(m => true);
                // A shipping order qualifies when it is unbilled, has a shipped quantity above
                // zero and has order status Shipped or Closed.
                var shippingOrdered = shippingQueryable.Where(q => q.IS_BILLING == "N"
                    && q.TOTAL_SHIPPED_QTY > 0
                    && (q.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.Shipped || q.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed)).OrderBy(sortInfo);
                try
                {
                    // Same filtering step as for receipts, built for the shipping view type; null
                    // again means no extra predicate.
                    var filter = FilterSearch<v_shipping_list>(queryModel);
                    if (filter != null)
                    {
                        ShippingList = shippingOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        ShippingList = shippingOrdered.Take(takeCount).ToList();
                    }
                    if (ShippingList != null && ShippingList.Count > 0)
                    {
                        // Lock manager under a shipping-specific name. Its per-document locks are
                        // keyed by the upper-cased SHIPPING_ORDER_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingShippingCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = ShippingList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            // Same expiry rule as for receipts. Example: 3 distinct shipping
                            // orders give 180000.
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000194."), ShippingList.Count));
                            var rdataList = new List<ShippingOrderEditDTO>();
                            // Unlike the receipt section, no entity lookup follows. The DTOs go to
                            // the workers exactly as AutoMapper produced them.
                            WmsAutoMapper.Mapper.Map(ShippingList, rdataList);
                            try
                            {
                                // Chunking works as for receipts. Example: 100 DTOs with
                                // threadCount 10 give exactly 10 per chunk, ten chunks in all, and
                                // the loop ends because i reaches threadCount, not because a chunk
                                // is empty.
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "SHIPPING"; the returned strings are appended in the order
                                // GetResult yields them.
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "SHIPPING", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Mapping, chunking or billing errors for shipping orders are
                                // logged with the serialized exception; the locks are still
                                // disposed.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000195"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Errors in the shipping query, filter or locking are logged by message only,
                    // and the move section runs next.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset to an empty list so the final count check is valid even when the move section
            // is skipped or fails before its fetch.
            MoveList = new List<inv_move>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("MOVE"))
            {
                var moveQueryable = _MoveRepository.GetQueryableByQuery(m => true);
                // A stock move qualifies when it is unbilled, has a confirmed quantity above zero
                // and has status Confirmed or Closed.
                var moveOrdered = moveQueryable.Where(q => q.IS_BILLING == "N"
                    && q.TOTAL_CONFIRM_QTY > 0
                    && (q.MOVE_STATUS_SC == SCM.WMS7.DTO.Enum.InvMoveStatus.Confirmed || q.MOVE_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed)).OrderBy(sortInfo);
                try
                {
                    // Filter built for the inv_move entity type; FilterSearch is called separately
                    // for each section's own row type.
                    var filter = FilterSearch<inv_move>(queryModel);
                    if (filter != null)
                    {
                        MoveList = moveOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        MoveList = moveOrdered.Take(takeCount).ToList();
                    }

                    if (MoveList != null && MoveList.Count > 0)
                    {
                        // Lock manager under a move-specific name; documents are keyed by the
                        // upper-cased MOVE_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingMoveCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = MoveList.Select(s => s.MOVE_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            // Appends a line that carries the number of fetched moves as its
                            // format argument.
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000196."), MoveList.Count));
                            var rdataList = new List<InvMoveEditDTO>();
                            WmsAutoMapper.Mapper.Map(MoveList, rdataList);
                            try
                            {
                                // Small batches give single-row chunks. Example: 7 DTOs with
                                // threadCount 10 give 0.7, rounded up to 1, so seven chunks of
                                // one; at i = 7 nothing is left and the loop stops.
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag "MOVE".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "MOVE", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Errors while billing moves are logged with the serialized
                                // exception; the section's finally still disposes the lock
                                // manager.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000197"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Errors in the move query or locking are logged by message only, and the
                    // transfer section still runs.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check sees an empty list if the transfer section does not
            // fetch anything.
            TransferList = new List<inv_transfer>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("TRANSFER"))
            {
                var transferQueryable = _TransferRepository.GetQueryableByQuery(m => true);
                // A transfer qualifies when it is unbilled, has a confirmed quantity above zero
                // and has status Confirmed or Closed.
                var transferOrdered = transferQueryable.Where(q => q.IS_BILLING == "N"
                    && q.TOTAL_CONFIRM_QTY > 0
                    && (q.TRANSFER_STATUS_SC == SCM.WMS7.DTO.Enum.InvTransferStatus.Confirmed || q.TRANSFER_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed)).OrderBy(sortInfo);
                try
                {
                    var filter = FilterSearch<inv_transfer>(queryModel);
                    if (filter != null)
                    {
                        TransferList = transferOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        TransferList = transferOrdered.Take(takeCount).ToList();
                    }
                    if (TransferList != null && TransferList.Count > 0)
                    {
                        // Lock manager under a transfer-specific name; the documents are keyed by
                        // the upper-cased TRANSFER_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingTransferCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = TransferList.Select(s => s.TRANSFER_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000198."), TransferList.Count));
                            var rdataList = new List<InvTransferEditDTO>();
                            WmsAutoMapper.Mapper.Map(TransferList, rdataList);
                            try
                            {
                                // Uneven split example: 10 DTOs with threadCount 3 give 3.33,
                                // rounded up to 4, so chunks of 4, 4 and 2; the loop ends when i
                                // reaches 3.
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "TRANSFER".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "TRANSFER", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Billing errors for transfers are logged with the serialized
                                // exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000199"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Query or locking errors for transfers are logged by message only.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check is valid when this section is skipped.
            OTransferList = new List<inv_otransfer>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("OTRANSFER"))
            {
                var otransferQueryable = _OtransferRepository.GetQueryableByQuery(m => true);
                // Unlike the kinds above, these rows need no quantity above zero: only the
                // unbilled flag and status Confirmed or Closed.
                var otransferOrdered = otransferQueryable.Where(q => q.IS_BILLING == "N"
                    && (q.OTRANSFER_STATUS_SC == SCM.WMS7.DTO.Enum.InvOtransferStatus.Confirmed || q.OTRANSFER_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed)).OrderBy(sortInfo);
                try
                {
                    var filter = FilterSearch<inv_otransfer>(queryModel);
                    if (filter != null)
                    {
                        OTransferList = otransferOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        OTransferList = otransferOrdered.Take(takeCount).ToList();
                    }
                    if (OTransferList != null && OTransferList.Count > 0)
                    {
                        // Lock manager under its own name; its per-document locks are keyed by the
                        // upper-cased OTRANSFER_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingOtransferCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = OTransferList.Select(s => s.OTRANSFER_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000200."), OTransferList.Count));
                            var rdataList = new List<InvOtransferEditDTO>();
                            WmsAutoMapper.Mapper.Map(OTransferList, rdataList);
                            try
                            {
                                // A fractional threadCount also works, because the loop compares
                                // the int i with the decimal. Example: 5 DTOs with threadCount 2.5
                                // give 2 per chunk, and the loop runs for i = 0, 1, 2, producing
                                // chunks of 2, 2 and 1.
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "OTRANSFER".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "OTRANSFER", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Billing errors here are logged with the serialized exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000201"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Query or locking errors here are logged by message only.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check is valid when the count section is skipped.
            CountList = new List<inv_count>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("COUNT"))
            {
                var countQueryable = _CountRepository.GetQueryableByQuery(m => true);
                // Count documents, like the previous kind, need no quantity test: only the
                // unbilled flag and status Confirmed or Closed.
                var countOrdered = countQueryable.Where(q => q.IS_BILLING == "N"
                    && (q.INVCOUNT_STATUS_SC == SCM.WMS7.DTO.Enum.InvCountStatus.Confirmed || q.INVCOUNT_STATUS_SC == SCM.WMS7.DTO.Enum.CommonStatus.Closed)).OrderBy(sortInfo);
                try
                {
                    var filter = FilterSearch<inv_count>(queryModel);
                    if (filter != null)
                    {
                        CountList = countOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        CountList = countOrdered.Take(takeCount).ToList();
                    }
                    if (CountList != null && CountList.Count > 0)
                    {
                        // Lock manager under a count-specific name; documents are keyed by the
                        // upper-cased INVCOUNT_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingInvCountCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = CountList.Select(s => s.INVCOUNT_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000202."), CountList.Count));
                            var rdataList = new List<InvCountEditDTO>();
                            WmsAutoMapper.Mapper.Map(CountList, rdataList);
                            try
                            {
                                // Same ceiling-based chunk size; no chunk is ever empty because
                                // the loop breaks on the first empty slice.
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "COUNT".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "COUNT", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Billing errors for count documents are logged with the
                                // serialized exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000203"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Query or locking errors for count documents are logged by message only.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check is valid when the assembly section is skipped.
            AssemblyList = new List<assembly_order>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("ASSEMBLY_ORDER"))
            {
                // Assembly orders have no typed repository here, so the query comes from the
                // generic GetQueryableByQuery on _Repository.
                var queryable = _Repository.GetQueryableByQuery<assembly_order>(m => true);
                // Only the unbilled flag is tested; any status and any quantity qualify.
                var assemblyOrdered = queryable.Where(q => q.IS_BILLING == "N").OrderBy(sortInfo);
                try
                {
                    var filter = FilterSearch<assembly_order>(queryModel);
                    if (filter != null)
                    {
                        AssemblyList = assemblyOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        AssemblyList = assemblyOrdered.Take(takeCount).ToList();
                    }
                    if (AssemblyList != null && AssemblyList.Count > 0)
                    {
                        // Lock manager under an assembly-specific name; documents are keyed by the
                        // upper-cased ASSEMBLY_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingAssemblyOrderCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = AssemblyList.Select(s => s.ASSEMBLY_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000204."), AssemblyList.Count));
                            var rdataList = new List<AssemblyOrderEditDTO>();
                            // AutoMapper fills one AssemblyOrderEditDTO per fetched assembly
                            // order, in the fetched order.
                            WmsAutoMapper.Mapper.Map(AssemblyList, rdataList);
                            try
                            {
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "ASSEMBLY_ORDER".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "ASSEMBLY_ORDER", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Billing errors for assembly orders are logged with the
                                // serialized exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000205"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Query or locking errors for assembly orders are logged by message only.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check is valid when the disassembly section is skipped.
            DisassemblyList = new List<disassembly_order>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("DISASSEMBLY_ORDER"))
            {
                var queryable = _Repository.GetQueryableByQuery<disassembly_order>(m => true);
                // As with assembly orders, only the unbilled flag is tested, through the generic
                // query on _Repository.
                var disassemblyOrdered = queryable.Where(q => q.IS_BILLING == "N").OrderBy(sortInfo);
                try
                {
                    var filter = FilterSearch<disassembly_order>(queryModel);
                    if (filter != null)
                    {
                        DisassemblyList = disassemblyOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        DisassemblyList = disassemblyOrdered.Take(takeCount).ToList();
                    }
                    if (DisassemblyList != null && DisassemblyList.Count > 0)
                    {
                        // Lock manager under a disassembly-specific name; documents are keyed by
                        // the upper-cased DISASSEMBLY_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingDisassemblyOrderCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = DisassemblyList.Select(s => s.DISASSEMBLY_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000206."), DisassemblyList.Count));
                            var rdataList = new List<DisassemblyOrderEditDTO>();
                            WmsAutoMapper.Mapper.Map(DisassemblyList, rdataList);
                            try
                            {
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "DISASSEMBLY_ORDER".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "DISASSEMBLY_ORDER", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Billing errors for disassembly orders are logged with the
                                // serialized exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000207"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Query or locking errors for disassembly orders are logged by message only.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check is valid when the VAS section is skipped.
            VasOrderList = new List<vas_order>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("VAS_ORDER"))
            {
                var queryable = _Repository.GetQueryableByQuery<vas_order>(m => true);
                // VAS orders also qualify on the unbilled flag alone, through the generic query.
                var vasOrdered = queryable.Where(q => q.IS_BILLING == "N").OrderBy(sortInfo);
                try
                {
                    var filter = FilterSearch<vas_order>(queryModel);
                    if (filter != null)
                    {
                        VasOrderList = vasOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        VasOrderList = vasOrdered.Take(takeCount).ToList();
                    }
                    if (VasOrderList != null && VasOrderList.Count > 0)
                    {
                        // Lock manager under a VAS-specific name; documents are keyed by the
                        // upper-cased VAS_ORDER_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingVasOrderCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = VasOrderList.Select(s => s.VAS_ORDER_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000208."), VasOrderList.Count));
                            var rdataList = new List<VasOrderEditDTO>();
                            WmsAutoMapper.Mapper.Map(VasOrderList, rdataList);
                            try
                            {
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "VAS_ORDER".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "VAS_ORDER", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Billing errors for VAS orders are logged with the serialized
                                // exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000209"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Query or locking errors for VAS orders are logged by message only.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check is valid when the load section is skipped.
            LoadList = new List<load_order>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("LOAD_ORDER"))
            {
                var queryable = _Repository.GetQueryableByQuery<load_order>(m => true);
                // The enum name is turned into a string outside the lambda, so the query compares
                // LOAD_STATUS with a plain captured string value.
                string status = LoadOrderStatus.Shipped.ToString();
                // A load order qualifies only when it is unbilled and its LOAD_STATUS equals that
                // Shipped string.
                var loadOrdered = queryable.Where(q => q.IS_BILLING == "N" && q.LOAD_STATUS == status).OrderBy(sortInfo);
                try
                {
                    var filter = FilterSearch<load_order>(queryModel);
                    if (filter != null)
                    {
                        LoadList = loadOrdered.Where(filter).Take(takeCount).ToList();
                    }
                    else
                    {
                        LoadList = loadOrdered.Take(takeCount).ToList();
                    }
                    if (LoadList != null && LoadList.Count > 0)
                    {
                        // Lock manager under a load-specific name; documents are keyed by the
                        // upper-cased LOAD_ID.
                        var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingLoadOrderCharge", null, null, QuantumLockManagerProxy.LockCondition.NoWait, null, null, null);
                        try
                        {
                            lockManager.SetWhId(CommonMethod.GetWhGid(UnityContainer));
                            var docs = LoadList.Select(s => s.LOAD_ID).Distinct().ToList();
                            lockManager.SetExpireTime(docs.Count * 60000);
                            docs.ForEach(f =>
                            {
                                lockManager.Init(f.ToUpper(), null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                                lockManager.Lock();
                            });

                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000210."), LoadList.Count));
                            // Here AutoMapper creates and returns a new list instead of filling a
                            // prepared one; the result is still one DTO per fetched row.
                            var rdataList = WmsAutoMapper.Mapper.Map<List<load_order>, List<LoadOrderEditDTO>>(LoadList);
                            try
                            {
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "LOAD_ORDER".
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "LOAD_ORDER", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Billing errors for load orders are logged with the serialized
                                // exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000211"), exc.JsonSerializer()));
                            }
                        }
                        finally
                        {
                            if (lockManager != null)
                            {
                                lockManager.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ext)
                {
                    // Query or locking errors for load orders are logged by message only.
                    strResult.AppendLine(ext.Message + ";");
                }
            }

            // Reset so the final count check is valid when the outgoing-report section is skipped
            // or finds no setting.
            OgReport = new List<OgReportEditDTO>();
            if (string.IsNullOrEmpty(execType) || execType.Split(',').Contains("OG_REPORT"))
            {
                string settingvalue = string.Empty;
                // The setting's VALUE is passed to WSClient.GetInstance below. If the setting is
                // missing or its VALUE is null or empty, settingvalue stays empty, this section
                // does nothing and OgReport stays empty.
                owner_work_setting setting = CacheMethod.GetSetting("SYS-WS-10002", null, UnityContainer);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                {
                    settingvalue = setting.VALUE;
                }
                if (!string.IsNullOrEmpty(settingvalue))
                {
                    //通过接口获取出库单需要的账单数据
                    SearchParameters para = new SearchParameters();
                    // Search conditions for the remote call: outgoing status must be Closed.
                    // IS_BILLING is matched by two items that share OrGroup "IS_BILLING": one
                    // equal to "N" and one with no Value set.
                    para.QueryModel.Items.Add(new ConditionItem { Field = "OUTGOING_STATUS", Method = QueryMethod.EqualTo, Value = SCM.WMS7.DTO.Enum.CommonStatus.Closed });
                    para.QueryModel.Items.Add(new ConditionItem { Field = "IS_BILLING", Method = QueryMethod.EqualTo, Value = "N", OrGroup = "IS_BILLING" });
                    para.QueryModel.Items.Add(new ConditionItem { Field = "IS_BILLING", Method = QueryMethod.EqualTo, OrGroup = "IS_BILLING" });
                    // The remote call is made before the try below. An exception from it leaves
                    // CreateInvoice, so the fallback line at the end is never appended and the log
                    // built so far is not returned.
                    List<OgReportEditDTO> issuedata = WSClient.GetInstance(settingvalue).SearchOgReportDatas(para, whconfig);
                    try
                    {
                        //根据查询条件过滤
                        var filter = FilterSearch<OgReportEditDTO>(queryModel);
                        if (filter != null)
                        {
                            OgReport = issuedata.AsQueryable().Where(filter).Take(takeCount).ToList();
                        }
                        else
                        {
                            OgReport = issuedata.AsQueryable().Take(takeCount).ToList();
                        }
                        //创建账单
                        if (OgReport != null && OgReport.Count > 0)
                        {
                            // This section takes no lock and does no mapping, unlike the database
                            // sections; the service's DTOs are chunked as they are.
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000212."), OgReport.Count));
                            var rdataList = OgReport;
                            try
                            {
                                // Chunk size as in the other sections. Example: 12 reports with
                                // threadCount 10 give 1.2, rounded up to 2, so six chunks of two.
                                var dataCount = Convert.ToInt32(Math.Ceiling(rdataList.Count / threadCount));
                                List<CreateInvoiceDelegate> arg = new List<CreateInvoiceDelegate>();
                                var glist = new List<List<Object>>();
                                for (var i = 0; i < threadCount; i++)
                                {
                                    var skipnum = dataCount * i;
                                    var saveData = rdataList.Skip(skipnum).Take(dataCount).ToList<Object>();
                                    if (saveData.Count == 0)
                                    {
                                        break;
                                    }
                                    glist.Add(saveData);
                                    var del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                    arg.Add(del);
                                }
                                // Each chunk is passed to ThreadCreateInvoice with the tag
                                // "OG_REPORT", using the same whconfig, user and session as the
                                // database sections.
                                MultiTaskFactory.GetResult(glist, (item, index) => new string[] { ThreadCreateInvoice(whconfig, "OG_REPORT", item, _loginUser, userssid) }).ForEach(stringResult => { strResult.AppendLine(stringResult); });
                            }
                            catch (Exception exc)
                            {
                                // Chunking or billing errors for the reports are logged with the
                                // serialized exception.
                                strResult.AppendLine(string.Format(C.R("BaseInfoService_000213"), exc.JsonSerializer()));
                            }
                        }
                    }
                    catch (Exception ext)
                    {
                        // Covers errors in filtering and in the count line, but not the remote
                        // fetch, which sits outside this try.
                        strResult.AppendLine(ext.Message + ";");
                    }
                }
            }

            // The fallback line is added only when all eleven lists are empty. The lists count
            // fetched rows, not billed ones, so a section that fetched rows but failed while
            // billing still suppresses it, while a section that execType skipped contributes an
            // empty list.
            if (ReceiptList.Count == 0 && ShippingList.Count == 0 && MoveList.Count == 0 && TransferList.Count == 0 && OTransferList.Count == 0 && CountList.Count == 0 && AssemblyList.Count == 0 && DisassemblyList.Count == 0 && VasOrderList.Count == 0 && LoadList.Count == 0 && OgReport.Count == 0)
            {
                // Append rather than AppendLine, so the log ends without a trailing line break
                // when this line is written.
                strResult.Append(C.R("BaseInfoService_000214"));
            }

            // Returns all log lines in fixed section order: receipt, shipping, move, transfer,
            // OTRANSFER, count, assembly, disassembly, VAS, load, outgoing report.
            return strResult.ToString();
        }

    }
}
