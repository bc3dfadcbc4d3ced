/*
 * Selects warehouse documents not yet billed (IS_BILLING "N") across ten kinds and builds a charge
 * for each through BillingService, returning one combined text report. The kinds are receipts,
 * shipments, moves, transfers, otransfers, counts, assembly, disassembly, VAS and load orders.
 * CreateInvoice runs the kinds chosen by execType in a fixed order. For each kind it queries
 * candidates, narrows them with caller conditions from FilterSearch, locks their ids, maps rows to
 * edit DTOs, splits the DTOs into up to threadCount chunks and passes each chunk to
 * ThreadCreateInvoice through MultiTaskFactory.GetResult. Errors inside a kind's processing are
 * mostly caught and written into the report, so one failing kind does not stop the later ones.
 */
using SCM.WMS7.DTO.Other;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConverterEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text;
using System.Threading;

namespace SCM.WMS7.Service.CustomsDeclaration.Sony
{
    /// <summary>
    /// Holds the main work context and the warehouse configuration resolved from it. Both are
    /// shared by every CreateInvoice call on an instance and by every ThreadCreateInvoice call
    /// those make, so the instance carries no per-call state beyond these two fields.
    /// </summary>
    public class CreateInvoiceService
    {
        /// <summary>
        /// The main container. CreateInvoice resolves all of its repositories here, and
        /// ThreadCreateInvoice resolves BillingService from it directly for receipt and shipping
        /// charges instead of from a child scope.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Read once in the constructor and handed unchanged to each ThreadCreateInvoice call. That
        /// method receives it as a parameter, so the by-ref child container call there can change
        /// only its own copy, never this field.
        /// </summary>
        private WHConfigQueryDTO whconfig;
        /// <summary>
        /// The signature matches ThreadCreateInvoice: configuration, kind name, a chunk of DTOs
        /// boxed as object, and the caller's login user and session id. The returned string is that
        /// chunk's report text.
        /// </summary>
        public delegate string CreateInvoiceDelegate(WHConfigQueryDTO WhConfigDto, string execType, List<object> obj, DTO_LOGIN_USER_INFO loginUser, string userssid);

        /// <summary>
        /// Takes the context that everything else in the class resolves from. The warehouse
        /// configuration is read from it here, at construction, rather than on each CreateInvoice
        /// call.
        /// </summary>
        public CreateInvoiceService(IWmsWorkContext unity)
        {
            this.unity = unity;
            whconfig = unity.Resolve<WHConfigQueryDTO>();
        }
        /// <summary>
        /// Runs the billing pass for each kind selected by execType and returns the accumulated
        /// report. A null or empty execType selects all ten kinds. Otherwise the string is split on
        /// commas, and a kind runs only if one piece equals its name exactly, so case and spaces
        /// matter: "RECEIPT, SHIPPING" enables RECEIPT only, because the second piece is "
        /// SHIPPING". takeCount caps the documents billed per kind. threadCount sets the number of
        /// chunks. queryModel adds conditions, applied to each kind only for fields that kind's
        /// entity type has.
        /// </summary>
        public string CreateInvoice(string execType, int takeCount, decimal threadCount, QueryModel queryModel)
        {
            // A single report shared by all kinds. Each kind appends its count line, the chunk
            // reports and any caught error. The final no-data line is added only when every kind
            // ended with an empty list.
            StringBuilder strResult = new StringBuilder();
            // All repositories come from the main container. Receipts and shipments are read
            // through their view types v_receipt_list and v_shipping_list. Assembly, disassembly,
            // VAS and load orders are queried through the generic _repositoryBase.
            var receiptRes = unity.Resolve<CrudRepository<v_receipt_list>>();
            var shippingRes = unity.Resolve<CrudRepository<v_shipping_list>>();
            var moveRes = unity.Resolve<CrudRepository<inv_move>>();
            var transferRes = unity.Resolve<CrudRepository<inv_transfer>>();
            var otransferRes = unity.Resolve<CrudRepository<inv_otransfer>>();
            var invCountRes = unity.Resolve<CrudRepository<inv_count>>();
            var _repositoryBase = unity.Resolve<CrudRepositoryBase>();
            var _repository3 = unity.Resolve<CrudRepositoryBase>();

            // Read on the calling thread and captured by every chunk lambda below. This lets each
            // ThreadCreateInvoice call pass the same user and session to
            // CommonMethod.SetLogicalLoginUser before it resolves anything.
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();

            // A dynamic LINQ ordering string applied to every kind's candidate query. Non-receipt
            // kinds therefore keep the earliest-created documents when Take(takeCount) cuts the
            // list.
            string orderCol = "CREATED_DATE ASC";
            // Declared outside the kind's block so the final empty check can read its count. It
            // stays empty if the kind is not selected, or if the kind fails before the list is
            // assigned.
            var receiptLis = new List<v_receipt_list>();
            // Each kind repeats this same test on the split execType. Since the match is exact,
            // "ASSEMBLY_ORDER" and "DISASSEMBLY_ORDER" never enable each other.
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("RECEIPT"))
            {
                // Candidates are unbilled receipts with some received quantity and status
                // Received, Qc, Putaway or Closed. The composed query executes only at ToList
                // inside the try below, so database errors during the fetch reach the outer catch.
                var resStock = receiptRes.GetQueryableByQuery(predicate: m => true).Where(q => q.IS_BILLING == "N" && q.TOTAL_RECEIVED_QTY > 0 &&
            (q.RECEIPT_STATUS_SC == ReceiptStatus.Received || q.RECEIPT_STATUS_SC == ReceiptStep.Qc || q.RECEIPT_STATUS_SC == ReceiptStep.Putaway || q.RECEIPT_STATUS_SC == CommonStatus.Closed)).OrderBy(orderCol);
                try
                {
                    // A null result means queryModel was null or had no field matching a
                    // v_receipt_list property. In that case the unfiltered query is used.
                    var filterModel = FilterSearch<v_receipt_list>(queryModel);
                    if (filterModel != null)
                    {
                        // The descending RECEIPT_DATE order becomes the effective sort, in place
                        // of CREATED_DATE. Five times takeCount rows are fetched so that the
                        // one-month check below has spare rows to drop. For example, takeCount 10
                        // reads up to 50 receipts, and at most 10 of them survive.
                        receiptLis = resStock.Where(filterModel).OrderByDescending(n=>n.RECEIPT_DATE).Take(takeCount * 5).ToList();
                    }
                    else
                    {
                        receiptLis = resStock.OrderByDescending(n=>n.RECEIPT_DATE).Take(takeCount * 5).ToList();
                    }
                    // An empty fetch skips locking, mapping and reporting for this kind entirely.
                    // No count line is written for it.
                    if (receiptLis != null && receiptLis.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingReceiptCharge");
                        // The lock manager is named for receipt charging and scoped to the current
                        // warehouse id. It is disposed when this if block ends, which is after
                        // every chunk call has returned.
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));


                        // Receipts are kept only if all their receipt_detail_history rows carry a
                        // RECEIPT_DATE in the same calendar month, compared as yyyy-MM. A receipt
                        // with rows in two months, or with no history rows at all, is left out of
                        // newIds, so it is neither locked nor billed. A null RECEIPT_DATE throws
                        // here, and the outer catch reports it.
                        List<string> ids = receiptLis.Select(s => s.RECEIPT_ID).Distinct().ToList();
                        List<String> newIds = new List<String>();
                        _repositoryBase.GetQueryableByQuery<receipt_detail_history>(r => ids.Contains(r.RECEIPT_ID)).ToList()
                            .GroupBy(n => n.RECEIPT_ID).ToDictionary(n => n.Key, n => n.Select(p => p.RECEIPT_DATE.Value.ToString("yyyy-MM")).Distinct().Count() == 1)
                            .ForEach(n => { if (n.Value) { newIds.Add(n.Key); } });
                        // The expiry grows with the number of distinct fetched ids, at 60,000 per
                        // id, so 5 ids give 300,000. It is computed from all fetched ids, not only
                        // the newIds that are then locked.
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        newIds.ForEach(f =>
                        {
                            // The same manager is re-initialised with each id before Lock is
                            // called. Ids are upper-cased first, so ids differing only by case
                            // reach Init as the same key.
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        // The fetched list is cut to the first takeCount receipts that passed the
                        // one-month check. This reduced list drives the count line, the DTOs and
                        // the final empty check.
                        receiptLis = receiptLis.Where(n => newIds.Contains( n.RECEIPT_ID)).Take(takeCount).ToList();
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000192."), receiptLis.Count));
                        var dto = new List<ReceiptEditDTO>();
                        // Fills the existing dto list from the view rows. CHARGE_OBJECT_ID and
                        // RATE_OBJECT_ID are then overwritten from the receipt table rows with the
                        // same RECEIPT_ID.
                        WmsAutoMapper.Mapper.Map(receiptLis, dto);
                        try
                        {
                            var receiptids = receiptLis.Select(s => s.RECEIPT_ID).Distinct().ToList();
                            // Reads the receipt rows for the kept ids. First throws if a DTO has
                            // no matching receipt row, which sends the whole receipt batch to the
                            // inner catch before any chunk runs.
                            var tempreceiptList = _repositoryBase.GetByQuery<receipt>(r => receiptids.Contains(r.RECEIPT_ID));
                            dto.ForEach(f =>
                            {
                                f.CHARGE_OBJECT_ID = tempreceiptList.First(t => t.RECEIPT_ID == f.RECEIPT_ID).CHARGE_OBJECT_ID;
                                f.RATE_OBJECT_ID = tempreceiptList.First(t => t.RECEIPT_ID == f.RECEIPT_ID).RATE_OBJECT_ID;
                            });
                            // The chunk size is the DTO count divided by threadCount, rounded up.
                            // For example, 10 DTOs with threadCount 3 give 4, producing chunks of
                            // 4, 4 and 2. A threadCount of 0 throws DivideByZeroException in the
                            // decimal division, which the inner catch reports.
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            // The loop runs while i is below threadCount and stops at the first
                            // empty chunk. So 2 DTOs with threadCount 4 give chunk size 1 and only
                            // two chunks. A fractional threadCount such as 2.5 allows three
                            // iterations.
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                // Each chunk is a consecutive slice of the DTO list boxed as
                                // object, because the worker signature takes one list type for
                                // every kind.
                                List<object> invTransfer = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invTransfer.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invTransfer);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            // Each chunk becomes one ThreadCreateInvoice call with the literal
                            // kind name that selects its branch. That name must agree with the DTO
                            // type in the chunk, because the worker's foreach casts every element
                            // to the type of the branch it enters. Each string that comes back is
                            // appended to the report.
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                return new[] { ThreadCreateInvoice(whconfig, "RECEIPT", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            // Failures while enriching, chunking or running the chunk calls are
                            // serialized in full into the report. The lock manager's using scope
                            // still ends normally afterwards.
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000193"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures in the fetch, the filter, the history check or locking, for
                    // this kind only. Only the message and a semicolon are kept, and the remaining
                    // kinds still run.
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var shippingList = new List<v_shipping_list>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("SHIPPING"))
            {
                // Shipping candidates are unbilled orders with a shipped quantity above zero and
                // status Shipped or Closed. They are taken in CREATED_DATE order with no
                // over-fetch and no extra screening.
                var resStock = shippingRes.GetQueryableByQuery(predicate: m => true).Where(q => q.IS_BILLING == "N" && q.TOTAL_SHIPPED_QTY > 0 && (q.ORDER_STATUS_SC == OrderStatus.Shipped || q.ORDER_STATUS_SC == CommonStatus.Closed)).OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<v_shipping_list>(queryModel);
                    if (filterModel != null)
                    {
                        shippingList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {

                        shippingList = resStock.Take(takeCount).ToList();
                    }
                    if (shippingList != null && shippingList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingShippingCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        // Every distinct fetched shipping id is locked. The expiry is 60,000 times
                        // the distinct id count, so 3 orders give 180,000.
                        List<string> ids = shippingList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        // The count line reports the fetched shipping orders, all of which are
                        // then billed.
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000194."), shippingList.Count));
                        var dto = new List<ShippingOrderEditDTO>();
                        WmsAutoMapper.Mapper.Map(shippingList, dto);
                        try
                        {
                            // This uses the same rounded-up split as the receipt block. For
                            // example, 7 orders with threadCount 2 give chunk size 4 and chunks of
                            // 4 and 3.
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invTransfer = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invTransfer.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invTransfer);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // SHIPPING selects the worker branch that resolves BillingService
                                // from the main container. On an item failure that branch records
                                // the exception's stack trace.
                                return new[] { ThreadCreateInvoice(whconfig, "SHIPPING", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000195"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var moveList = new List<inv_move>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("MOVE"))
            {
                // Moves qualify when unbilled, with a confirmed quantity above zero and status
                // Confirmed or Closed.
                var resStock = moveRes.GetQueryableByQuery(predicate: m => true).Where(q => q.IS_BILLING == "N" && q.TOTAL_CONFIRM_QTY > 0 && (q.MOVE_STATUS_SC == InvMoveStatus.Confirmed || q.MOVE_STATUS_SC == CommonStatus.Closed)).OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<inv_move>(queryModel);
                    if (filterModel != null)
                    {
                        moveList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        moveList = resStock.Take(takeCount).ToList();
                    }
                    if (moveList != null && moveList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingMoveCharge");
                        // The lock manager here has a name specific to move charging, separate
                        // from the managers used by the other kinds.
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        List<string> ids = moveList.Select(s => s.MOVE_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000196."), moveList.Count));
                        var dto = new List<InvMoveEditDTO>();
                        WmsAutoMapper.Mapper.Map(moveList, dto);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invTransfer = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invTransfer.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invTransfer);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // MOVE chunks are billed inside the worker's child container scope
                                // with BuildInvMoveCharge.
                                return new[] { ThreadCreateInvoice(whconfig, "MOVE", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000197"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var transferList = new List<inv_transfer>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("TRANSFER"))
            {
                // Transfers use the same quantity and Confirmed/Closed rule as moves, applied to
                // their own status field.
                var resStock = transferRes.GetQueryableByQuery(predicate: m => true).Where(q => q.IS_BILLING == "N" && q.TOTAL_CONFIRM_QTY > 0 && (q.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed || q.TRANSFER_STATUS_SC == CommonStatus.Closed)).OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<inv_transfer>(queryModel);
                    if (filterModel != null)
                    {
                        transferList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        transferList = resStock.Take(takeCount).ToList();
                    }
                    if (transferList != null && transferList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingTransferCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        List<string> ids = transferList.Select(s => s.TRANSFER_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000198."), transferList.Count));
                        var dto = new List<InvTransferEditDTO>();
                        WmsAutoMapper.Mapper.Map(transferList, dto);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invTransfer = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invTransfer.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invTransfer);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // TRANSFER chunks go to BuildInvTransferCharge in the child scope.
                                return new[] { ThreadCreateInvoice(whconfig, "TRANSFER", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000199"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var otransferList = new List<inv_otransfer>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("OTRANSFER"))
            {
                // Otransfers have no quantity condition. Any unbilled otransfer with status
                // Confirmed or Closed qualifies.
                var resStock = otransferRes.GetQueryableByQuery(predicate: m => true).Where(q => q.IS_BILLING == "N" && (q.OTRANSFER_STATUS_SC == InvOtransferStatus.Confirmed || q.OTRANSFER_STATUS_SC == CommonStatus.Closed)).OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<inv_otransfer>(queryModel);
                    if (filterModel != null)
                    {
                        otransferList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        otransferList = resStock.Take(takeCount).ToList();
                    }
                    if (otransferList != null && otransferList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingOtransferCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        List<string> ids = otransferList.Select(s => s.OTRANSFER_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000200."), otransferList.Count));
                        var dto = new List<InvOtransferEditDTO>();
                        WmsAutoMapper.Mapper.Map(otransferList, dto);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invTransfer = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invTransfer.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invTransfer);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // OTRANSFER chunks are billed in the child scope with
                                // BuildInvOtransferCharge.
                                return new[] { ThreadCreateInvoice(whconfig, "OTRANSFER", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000201"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var invCountList = new List<inv_count>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("COUNT"))
            {
                // Counts also have only the IS_BILLING and Confirmed/Closed status conditions,
                // with no quantity test.
                var resStock = invCountRes.GetQueryableByQuery(predicate: m => true).Where(q => q.IS_BILLING == "N" && (q.INVCOUNT_STATUS_SC == InvCountStatus.Confirmed || q.INVCOUNT_STATUS_SC == CommonStatus.Closed)).OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<inv_count>(queryModel);
                    if (filterModel != null)
                    {
                        invCountList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        invCountList = resStock.Take(takeCount).ToList();
                    }
                    if (invCountList != null && invCountList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingInvCountCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        List<string> ids = invCountList.Select(s => s.INVCOUNT_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000202."), invCountList.Count));
                        var dto = new List<InvCountEditDTO>();
                        WmsAutoMapper.Mapper.Map(invCountList, dto);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invCount = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invCount.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invCount);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // COUNT chunks are billed in the child scope with
                                // BuildInvCountCharge.
                                return new[] { ThreadCreateInvoice(whconfig, "COUNT", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000203"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var assemblyList = new List<assembly_order>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("ASSEMBLY_ORDER"))
            {
                // Assembly orders are filtered on IS_BILLING alone, with no status condition. They
                // are read through the generic repository.
                var resStock = _repositoryBase.GetQueryableByQuery<assembly_order>(predicate: m => true).Where(q => q.IS_BILLING == "N").OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<assembly_order>(queryModel);
                    if (filterModel != null)
                    {
                        assemblyList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        assemblyList = resStock.Take(takeCount).ToList();
                    }
                    if (assemblyList != null && assemblyList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingAssemblyOrderCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        List<string> ids = assemblyList.Select(s => s.ASSEMBLY_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000204."), assemblyList.Count));
                        var dto = new List<AssemblyOrderEditDTO>();
                        WmsAutoMapper.Mapper.Map(assemblyList, dto);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invCount = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invCount.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invCount);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // ASSEMBLY_ORDER chunks are billed with BuildAssemblyOrderCharge.
                                return new[] { ThreadCreateInvoice(whconfig, "ASSEMBLY_ORDER", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000205"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var disassemblyList = new List<disassembly_order>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("DISASSEMBLY_ORDER"))
            {
                // Disassembly orders, like assembly orders, need only IS_BILLING "N" to qualify.
                var resStock = _repositoryBase.GetQueryableByQuery<disassembly_order>(predicate: m => true).Where(q => q.IS_BILLING == "N").OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<disassembly_order>(queryModel);
                    if (filterModel != null)
                    {
                        disassemblyList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        disassemblyList = resStock.Take(takeCount).ToList();
                    }
                    if (disassemblyList != null && disassemblyList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingDisassemblyOrderCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        List<string> ids = disassemblyList.Select(s => s.DISASSEMBLY_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000206."), disassemblyList.Count));
                        var dto = new List<DisassemblyOrderEditDTO>();
                        WmsAutoMapper.Mapper.Map(disassemblyList, dto);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invCount = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invCount.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invCount);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // DISASSEMBLY_ORDER chunks are billed with
                                // BuildDisassemblyOrderCharge.
                                return new[] { ThreadCreateInvoice(whconfig, "DISASSEMBLY_ORDER", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000207"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }

            var vasList = new List<vas_order>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("VAS_ORDER"))
            {
                // VAS orders likewise need only IS_BILLING "N" to qualify.
                var resStock = _repositoryBase.GetQueryableByQuery<vas_order>(predicate: m => true ).Where(q => q.IS_BILLING == "N").OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<vas_order>(queryModel);
                    if (filterModel != null)
                    {
                        vasList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        vasList = resStock.Take(takeCount).ToList();
                    }
                    if (vasList != null && vasList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingVasOrderCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        List<string> ids = vasList.Select(s => s.VAS_ORDER_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000208."), vasList.Count));
                        var dto = new List<VasOrderEditDTO>();
                        WmsAutoMapper.Mapper.Map(vasList, dto);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> invCount = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (invCount.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(invCount);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // VAS_ORDER chunks are billed with BuildVasOrderCharge.
                                return new[] { ThreadCreateInvoice(whconfig, "VAS_ORDER", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000209"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }
            var loadList = new List<load_order>();
            if (string.IsNullOrEmpty(execType) || (execType.Split(',')).Contains("LOAD_ORDER"))
            {
                // The enum name text is computed before the query, so the expression compares
                // LOAD_STATUS against a captured string. Only unbilled load orders in that shipped
                // state qualify.
                string status = LoadOrderStatus.Shipped.ToString();
                var resStock = _repositoryBase.GetQueryableByQuery<load_order>(predicate: m => true).Where(q => q.IS_BILLING == "N" && q.LOAD_STATUS == status ).OrderBy(orderCol);
                try
                {
                    var filterModel = FilterSearch<load_order>(queryModel);
                    if (filterModel != null)
                    {
                        loadList = resStock.Where(filterModel).Take(takeCount).ToList();
                    }
                    else
                    {
                        loadList = resStock.Take(takeCount).ToList();
                    }
                    if (loadList != null && loadList.Count > 0)
                    {
                        using QuantumLockManagerProxy _lockManager = QuantumLockManagerProxy.GetQuantumLockManager("BatchBillingLoadOrderCharge");
                        _lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                        
                        List<string> ids = loadList.Select(s => s.LOAD_ID).Distinct().ToList();
                        _lockManager.SetExpireTime(ids.Count * 60 * 1000);
                        ids.ForEach(f =>
                        {
                            _lockManager.Init(f.ToUpper());
                            _lockManager.Lock();
                        });
                        strResult.AppendLine(string.Format(C.R("BaseInfoService_000210."), loadList.Count));
                        // Here the mapper returns a new list instead of filling an existing one.
                        // The result is a List<LoadOrderEditDTO>, chunked the same way as the
                        // other kinds.
                        var dto = WmsAutoMapper.Mapper.Map<List<load_order>, List<LoadOrderEditDTO>>(loadList);
                        try
                        {
                            int avgCount = Convert.ToInt32(Math.Ceiling(dto.Count / threadCount));
                            List<CreateInvoiceDelegate> CreateInvoiceDelegatelist = new List<CreateInvoiceDelegate>();
                            List<List<object>> payModelList = new List<List<object>>();
                            List<IAsyncResult> resultlist = new List<IAsyncResult>();
                            for (var i = 0; i < threadCount; i++)
                            {
                                int skipCount = avgCount * i;
                                List<object> income = dto.Skip(skipCount).Take(avgCount).ToList<object>();
                                if (income.Count == 0)
                                {
                                    break;
                                }
                                payModelList.Add(income);
                                CreateInvoiceDelegate del = new CreateInvoiceDelegate(ThreadCreateInvoice);
                                CreateInvoiceDelegatelist.Add(del);
                            }
                            MultiTaskFactory.GetResult(payModelList, (item, index) =>
                            {
                                // LOAD_ORDER is the last kind processed. Its chunks go to
                                // BuildLoadOrderCharge in the child scope.
                                return new[] { ThreadCreateInvoice(whconfig, "LOAD_ORDER", item, loginUser, userssid) };
                            }).ForEach(stringResult =>
                            {
                                strResult.AppendLine(stringResult);
                            });
                        }
                        catch (Exception ex)
                        {
                            strResult.AppendLine(string.Format(C.R("BaseInfoService_000211"), JsonConvert.JsonSerializer(ex)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    strResult.AppendLine(ex.Message + ";");
                }
            }
            // This is checked against the lists as they ended up. Receipts that were fetched but
            // all dropped by the one-month check count as none. A kind whose list was filled
            // before a later failure still counts as having data.
            if (receiptLis.Count == 0 && shippingList.Count == 0 && moveList.Count == 0 && transferList.Count == 0 && otransferList.Count == 0 && invCountList.Count == 0 && assemblyList.Count == 0 && disassemblyList.Count == 0 && vasList.Count == 0 && loadList.Count == 0)
            {
                strResult.Append(C.R("BaseInfoService_000214"));
            }
            return strResult.ToString();
        }

        /// <summary>
        /// Copies from queryModel only the conditions whose Field equals, case-sensitively, a
        /// property name that ReflectionTool returns for T. This lets one shared QueryModel carry
        /// conditions for several kinds. Items are walked from last to first, so the copy holds
        /// them in reverse order, and no other QueryModel settings are carried over. Returns null
        /// when queryModel is null or nothing matches. A null queryModel.Items throws
        /// NullReferenceException, which the caller's outer catch reports.
        /// </summary>
        private QueryModel FilterSearch<T>(QueryModel queryModel)
        {
            if (queryModel!=null)
            {
                QueryModel filterModel = new QueryModel();
                filterModel.Items = new List<ConditionItem>();
                PropertyInfo[] typePro = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
                for (var i = queryModel.Items.Count - 1; i > -1; i--)
                {
                    if ((typePro.FirstOrDefault(f => f.Name == queryModel.Items[i].Field))!=null)
                    {
                        filterModel.Items.Add(queryModel.Items[i]);
                    }
                }
                // An empty filter is turned into null, so callers fall back to the unfiltered
                // query instead of applying an empty condition set.
                if (filterModel.Items.Any())
                {
                    return filterModel;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Bills one chunk of DTOs of the kind named by execType and returns that chunk's report
        /// text. The caller's login and session are set first, before any container or billing
        /// call. Eight kinds are handled inside a child container scope. That scope is disposed
        /// before the receipt and shipping section runs against the main container, so for those
        /// two kinds the child scope is created and disposed without a branch using it.
        /// </summary>
        private string ThreadCreateInvoice(WHConfigQueryDTO whconfig, string execType, List<object> dataList, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var strResult = new StringBuilder();
            // whconfig is passed by ref, so the child container call can replace this method's
            // copy. Whatever value it ends with is what the later Build...Charge calls receive,
            // including the receipt and shipping ones.
            using (var childScope = UnityTool.GetCreateChildContainer(ref whconfig))
            {
                var childunity = childScope.WorkContext as IWmsWorkContext;

                // Resolved from the child scope and used by the eight branches other than receipt
                // and shipping, together with childunity as the context argument.
                BillingService billingService = childunity.Resolve<BillingService>();

                //移库批量结算
                if (execType == "MOVE")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    // The explicit element type casts each object as the loop enumerates. A chunk
                    // holding another DTO type would throw InvalidCastException outside the
                    // per-item try, and that exception leaves this method.
                    foreach (InvMoveEditDTO item in dataList)
                    {
                        try
                        {
                            // A non-empty event id counts as billed. An empty one counts as not
                            // billed without raising an error. The third argument is passed as
                            // null. Billed ids go to ids, and empty or failed ones go to
                            // nagativeIds, which drive the summary line.
                            var eventId = billingService.BuildInvMoveCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.MOVE_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.MOVE_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.MOVE_ID);
                                strResult.Append(item.MOVE_ID + C.R("BaseInfoService_000215;"));
                            }
                            // Every item, billed or not, also appends its event id or a fixed
                            // marker followed by its full JSON. The report therefore grows with
                            // both the number and the size of the DTOs.
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            // An exception from one item is recorded with that item's JSON and
                            // message. The loop then continues with the next item, so one bad
                            // document does not stop the chunk.
                            nagativeIds.Add(item.MOVE_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:")+ JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    // The chunk summary gives the billed count, the unbilled count and the
                    // unbilled ids joined with commas. For example, 3 billed with A and B failed
                    // passes 3, 2 and "A,B".
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000217"), ids.Count, nagativeIds.Count, string.Join(",", nagativeIds.ToArray())));
                }
                //调拨批量结算
                if (execType == "TRANSFER")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (InvTransferEditDTO item in dataList)
                    {
                        try
                        {
                            // Follows the MOVE pattern with BuildInvTransferCharge. Its summary
                            // joins failed ids with a comma and a space.
                            var eventId = billingService.BuildInvTransferCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.TRANSFER_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.TRANSFER_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.TRANSFER_ID);
                                strResult.Append(item.TRANSFER_ID + C.R("BaseInfoService_000218;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.TRANSFER_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000219"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                //转库批量结算
                if (execType == "OTRANSFER")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (InvOtransferEditDTO item in dataList)
                    {
                        try
                        {
                            // Otransfer charging follows the same per-item success, empty and
                            // exception handling.
                            var eventId = billingService.BuildInvOtransferCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.OTRANSFER_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.OTRANSFER_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.OTRANSFER_ID);
                                strResult.Append(item.OTRANSFER_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.OTRANSFER_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000221"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                //盘点批量结算
                if (execType == "COUNT")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (InvCountEditDTO item in dataList)
                    {
                        try
                        {
                            // Count charging uses INVCOUNT_ID as the id recorded in either list.
                            var eventId = billingService.BuildInvCountCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.INVCOUNT_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.INVCOUNT_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.INVCOUNT_ID);
                                strResult.Append(item.INVCOUNT_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.INVCOUNT_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000222"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                //组装批量结算
                if (execType == "ASSEMBLY_ORDER")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (AssemblyOrderEditDTO item in dataList)
                    {
                        try
                        {
                            // Assembly charging records ASSEMBLY_ID in the success or failure
                            // list.
                            var eventId = billingService.BuildAssemblyOrderCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.ASSEMBLY_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.ASSEMBLY_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.ASSEMBLY_ID);
                                strResult.Append(item.ASSEMBLY_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.ASSEMBLY_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000223"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                //拆组批量结算
                if (execType == "DISASSEMBLY_ORDER")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (DisassemblyOrderEditDTO item in dataList)
                    {
                        try
                        {
                            // Disassembly charging records DISASSEMBLY_ID the same way.
                            var eventId = billingService.BuildDisassemblyOrderCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.DISASSEMBLY_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.DISASSEMBLY_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.DISASSEMBLY_ID);
                                strResult.Append(item.DISASSEMBLY_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.DISASSEMBLY_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000224"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                //增值服务批量结算
                if (execType == "VAS_ORDER")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (VasOrderEditDTO item in dataList)
                    {
                        try
                        {
                            // VAS charging records VAS_ORDER_ID the same way.
                            var eventId = billingService.BuildVasOrderCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.VAS_ORDER_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.VAS_ORDER_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.VAS_ORDER_ID);
                                strResult.Append(item.VAS_ORDER_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.VAS_ORDER_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000225"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                //装车单批量结算
                if (execType == "LOAD_ORDER")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (LoadOrderEditDTO item in dataList)
                    {
                        try
                        {
                            // Load charging records LOAD_ID. This is the last branch inside the
                            // child scope.
                            var eventId = billingService.BuildLoadOrderCharge(childunity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.LOAD_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.LOAD_ID + C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.LOAD_ID);
                                strResult.Append(item.LOAD_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.LOAD_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000226"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
            }
            //使用主容器处理-收货和发货类型的结算
            {
                // Resolved from the main container after the child scope is disposed, whatever the
                // kind. Only the RECEIPT and SHIPPING branches use it, passing unity rather than a
                // child context to their Build...Charge calls.
                BillingService billingService = unity.Resolve<BillingService>();

                //收货批量结算
                if (execType == "RECEIPT")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    // Receipt DTOs reaching here already carry the CHARGE_OBJECT_ID and
                    // RATE_OBJECT_ID copied from the receipt table in CreateInvoice.
                    foreach (ReceiptEditDTO item in dataList)
                    {
                        try
                        {
                            // Receipt charging follows the same rule: an empty event id means not
                            // billed, and an exception means failed with its message recorded.
                            var eventId = billingService.BuildReceiptCharge(unity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.RECEIPT_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.RECEIPT_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.RECEIPT_ID);
                                strResult.Append(item.RECEIPT_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.RECEIPT_ID);
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.Message}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000227"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                //发货批量结算
                if (execType == "SHIPPING")
                {
                    var ids = new List<string>();
                    var nagativeIds = new List<string>();
                    foreach (ShippingOrderEditDTO item in dataList)
                    {
                        try
                        {
                            // Shipping orders are charged against the main context with
                            // BuildShippingOrderCharge, keyed by SHIPPING_ORDER_ID.
                            var eventId = billingService.BuildShippingOrderCharge(unity, item, null, whconfig);
                            if (!string.IsNullOrEmpty(eventId))
                            {
                                ids.Add(item.SHIPPING_ORDER_ID);
                                strResult.Append(eventId);
                                strResult.Append(item.SHIPPING_ORDER_ID+C.R("BaseInfoService_000215;"));
                            }
                            else
                            {
                                nagativeIds.Add(item.SHIPPING_ORDER_ID);
                                strResult.Append(item.SHIPPING_ORDER_ID + C.R("BaseInfoService_000220;"));
                            }
                            strResult.Append($"{(string.IsNullOrEmpty(eventId) ? C.R("BaseInfoService_000216") : eventId)}-----{JsonConvert.JsonSerializer(item)}");
                        }
                        catch (Exception ex)
                        {
                            nagativeIds.Add(item.SHIPPING_ORDER_ID);
                            // For shipping, a failed item records the exception's stack trace
                            // rather than its message, next to the item's JSON.
                            strResult.Append($"{C.R("BaseInfoService_000216:") + JsonConvert.JsonSerializer(item)}   {ex.StackTrace}");
                        }
                    }
                    strResult.AppendLine(string.Format(C.R("BaseInfoService_000228"), ids.Count, nagativeIds.Count, string.Join(", ", nagativeIds.ToArray())));
                }
                // This is the method's only return. For child-scope kinds the branches above have
                // already filled strResult. An execType that matches no branch returns an empty
                // string.
                return strResult.ToString();
            }
        }
    }
}
