/*
 * Bridges external-interface requests to the warehouse application services for moves, receiving,
 * rejection, putaway, shipping, stockup, receipt and order sync, and inventory counts. Most
 * methods follow one pattern: they resolve an app service and a process object from the container,
 * call the process's Init with the request values, register that process on the app service as its
 * pre, generate or additional step, and then call one app-service entry method. Several methods
 * first take warehouse-scoped locks from the lock-manager proxy, one per line or order id, and
 * hold them until the using block ends. Some of those methods call ProhibitCommit on the commit
 * wrapper before the work and commit once afterwards. The sync methods commit each item on its own
 * and return one result per input item.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWork.Caching.Redis;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utils.Helper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Extensions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.InvDistributionStrategy.SearchStrategy;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.AssignInvProcess;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.TaskStrategy;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.CustomsDeclaration.TALNEDOR;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// TST客户API数据交互服务
    /// </summary>
    public class TALNEDORService : Common.ApplicationService.AppServiceBase
    {
        /// <summary>
        /// Repository resolved in the constructor and used for direct entity queries in the sync
        /// methods, the move update, the pick check and the count search.
        /// </summary>
        private CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData shippingOrderRelatedData;
        /// <summary>
        /// Receipt cache: SaveEmployInfo registers a receipt id on it and then reads detail UDF
        /// rows from it.
        /// </summary>
        private CacheReceiptRelatedData receiptRelatedData;
        /// <summary>
        /// The same unit of work handed to the base class, kept here for direct Commit calls and
        /// for switching change detection in BatchExecInvCount.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;

        public TALNEDORService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Both collaborators come from the container per service instance; the cache fields
            // are only filled here.
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.shippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.receiptRelatedData = this.Unity.Resolve<CacheReceiptRelatedData>();
            this.unitOfWork = unitOfWork;
        }

        /* ========================================移动单处理==============================================*/

        public void MoveBySKU(string ownerId, string skuId,
            InvKey fromInvInfo, InvKey toInvInfo,
            SearchParameters invSearch, decimal qty,
            InvMoveOptions options)
        {

            // The move app service is resolved from the container; the process below feeds it both
            // the pre-processing step and the inventory-building step.
            var moveAppService = unity.Resolve<InvMoveAppService>();

            var process = this.Unity.Resolve<MoveBySkuGenerateDataProcess>();

            // Init runs before registration and before GenerateAssignInvProvide, so the process
            // already holds owner, SKU, both inventory keys, quantity and options when the app
            // service uses it.
            process.Init(ownerId, skuId,
               fromInvInfo, toInvInfo,
                qty, options);
            ((Common.ApplicationService.AppServiceBase)moveAppService).SetPreProcess(process);

            // The inventory-assignment provider comes from the same initialized process, so
            // pre-processing and inventory building share one state.
            moveAppService.SetBuildInventoryProcess(process.GenerateAssignInvProvide());

            //创建并执行移动单
            moveAppService.OneClickConfirmByInvs(fromInvInfo, toInvInfo, qty, null, options);


        }
        /// <summary>
        ///    contract=SKUReturn
        ///    convert=..SKUReturn
        ///    urlName=SKUReturn
        ///    url=externalinterfaceapi/SKUReturn
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="lot"></param>
        /// <param name="receivedQty"></param>
        /// <param name="options"></param>
        /// <param name="detailFilter"></param>
        /// <param name="files"></param>
        /// <returns>CASE_ID = TO_LPN</returns>
        // 生成记录 receipt_detail_history
        public List<string> ReceivingBySku(string receiptId, string skuId, string loc, LotAttributeEditDTO lot, decimal receivedQty,
            ReceiptOptions options, QueryModel detailFilter, List<FilesDTO> files, UDFSettingDTO detailUdf)
        {
            // Receiving wires one processor through both the app service and the pre-process. The
            // RDHResultProcess collects the receiving-history rows whose GUIDs are returned.
            var receivingAppService = this.Unity.Resolve<ReceiptReceivingAppService>();

            // The service's own processor is read and set back, and the same instance is passed to
            // preProcess.SetProcess below, so both sides work on one processor object.
            var receivingProcess = receivingAppService.GetReceivingProcessor();
            receivingAppService.SetReceivingProcessor(receivingProcess);

            var preProcess = this.Unity.Resolve<ReceivingBySkuGenerateDataAndPreProcess>();
            var rdhResultProcess = this.Unity.Resolve<RDHResultProcess>();

            // The fourth argument is null and the inventory key carries only LOC; the quantity
            // given is the receivedQty of the request.
            preProcess.Init(receiptId, skuId, receivedQty, null, new DTO.Other.InvKeyDTO { LOC = loc });
            preProcess.SetProcess(receivingProcess);
            preProcess.SetDetailFilter(detailFilter);
            preProcess.SetFiles(files);
            preProcess.SetDetailUdf(detailUdf);
            receivingAppService.SetGenerateProcess(preProcess);
            receivingAppService.SetPreReceivingProcess(preProcess);
            // The additional process gathers the receipt_detail_history rows written during
            // receiving; its Data is read after the call to build the returned GUID list.
            receivingAppService.SetAdditionalProcess(rdhResultProcess);

            LotAttributeInfo lotInfo = null;
            // With a null lot, lotInfo stays null and null reaches both the pre-process and the
            // receiving call.
            if (lot != null)
            {
                // 仅传递前台显示的lot字段
                lotInfo = new LotAttributeInfo
                {
                    OnlyPartLot = true,
                    Lot = lot
                };
            }

            // The lot info goes to the pre-process in both branches, before either receiving call
            // runs.
            preProcess.SetLotAttributeInfo(lotInfo);

            // IsPutawayConfirm picks receive-and-putaway in one step; otherwise only manual
            // receiving runs. A null options object throws NullReferenceException at this check.
            if (options.IsPutawayConfirm)
            {
                receivingAppService.ReceivingPutaway(receiptId, skuId, lotInfo, options);
            }
            else
            {
                receivingAppService.ManualReceiving(receiptId, skuId, lotInfo, options, null);
            }


            // 收货历史表的执行ID集合
            return rdhResultProcess.Data.Select(a => a.GUID).ToList();
        }

        /// <summary>
        /// 拒收单
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="LineIds"></param>
        /// <param name="rejectedQty"></param>
        /// <param name="rejectedReason"></param>
        /// <param name="remark"></param>
        /// <param name="files"></param>
        public void RejectedBySku(string receiptId, string skuId, List<decimal> LineIds, decimal rejectedQty,
           string rejectedReason, string remark, List<FilesDTO> files)
        {

            // The rejection process is resolved before any lock is taken; the locks guard only the
            // Init, execute and commit steps.
            var process = this.Unity.Resolve<RejectedBySkuProcess>();
            //加表锁
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(RejectedBySku), null))
            {

                // Locks are scoped to the current warehouse id, so the same receipt line in
                // another warehouse uses a separate lock.
                proxy.SetWhId(CommonMethod.GetWhGid(this.Unity));

                // Each line gets its own Init and Lock, keyed by receipt id and line id with one
                // retry. All lines are locked before the process runs; an empty LineIds takes no
                // lock and the process still runs.
                foreach (var line in LineIds)
                {
                    proxy.Init(receiptId, line, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);

                    proxy.Lock();       //方法内判断，防止锁超时后续无法Lock
                }
                // Commits are prohibited on the wrapper while the process runs; the base Commit
                // afterwards is what persists the rejection, still inside the lock scope.
                this.UnitOfWorkWrap.ProhibitCommit();

                process.Init(receiptId, skuId, LineIds, rejectedQty, rejectedReason, remark, files);
                process.Exceute();

                this.Commit();
            }


        }


        /// <summary>
        /// Stores operator and working-time data on receipt detail UDF rows under a lock named
        /// UpdateReceiptUdf. Each line id is locked before the write and the change is committed
        /// before the locks are released.
        /// </summary>
        public void SaveEmployInfo(string receiptId, List<decimal> lineIds, string user, DateTime startDate, DateTime endDate)
        {
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateReceiptUdf", null))
            {

                proxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var line in lineIds)
                {
                    // Same per-line locking as rejection: key is receipt id plus line id, one
                    // retry per line.
                    proxy.Init(receiptId, line, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);

                    proxy.Lock();       //方法内判断，防止锁超时后续无法Lock
                }
                // The dates use the default DateTime.ToString, so the stored text follows the
                // current culture. UDF4 is the span in minutes; for example, 08:00 to 09:30 gives
                // 90.
                var udf = new UDFSettingDTO()
                {
                    UDF1 = user, //录入作业员
                    UDF2 = startDate.ToString(), //作业开始时间
                    UDF3 = endDate.ToString(), //作业结束时间
                    UDF4 = (endDate - startDate).TotalMinutes.ToString(), //时长
                };

                // The receipt is registered on the cache before its detail UDF rows are asked for
                // by line id.
                receiptRelatedData.Register(receiptId);
                var udfs = receiptRelatedData.GetDetailUdfs(lineIds);

                // When no UDF rows match the line ids nothing is extended, but the commit below
                // still runs.
                if (udf != null && udfs.Any())
                {
                    foreach (receipt_detail_udf f in udfs)
                    {
                        // Each matched row is extended with the built UDF values using the RD_
                        // prefix.
                        f.Extend(udf, "RD_");
                    }

                }
                // The commit goes through the unit-of-work field, not the wrapper, and happens
                // while the line locks are still held.
                unitOfWork.Commit();
            }

        }


        /// <summary>
        /// SKUSuggestreturnlocationNew
        /// </summary>
        /// <param name="request"></param>
        /// <returns>TO_LOC</returns>
        // 只包含calc部分
        public string GetSuggestLoc(SuggestLocRequestDTO request)
        {
            // 提示库位进程
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SuggestPutawayLoc", null
                , null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                // The lock expiry is set to 10 * 60 * 1000 = 600000 before locking.
                proxy.SetExpireTime(10 * 60 * 1000);
                proxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
                // No per-record Init is called, so this lock is keyed only by the
                // SuggestPutawayLoc name and the warehouse id; it was created with three retries.
                proxy.Lock();
                // One suggested location is requested (SuggestLocQty 1, batch count 500).
                // FirstOrDefault returns null when the calculation yields no location ids, and the
                // lock is released after the result is computed.
                return this.Unity.Resolve<IReceiptService>().CalcSuggestLocIds(request, new SuggestLocOptions { SuggestLocQty = 1, SuggestLocBatchCount = 500 })
                    .LocIds.FirstOrDefault();
            }
        }

        // contract=SKUReceiptPutaway
        //convert=..SKUReceiptPutaway
        // urlName=SKUReceiptPutaway
        // url=externalinterfaceapi/SKUReceiptPutaway
        public void SkuPutaway(string receiptId, string loc, List<decimal> LineIds, decimal putawayQty)
        {
            // The putaway quantity reaches the app service only through the process, which is
            // registered both as the pre-putaway step and as the extra detail generator before
            // tasks are created and confirmed at loc.
            var appService = this.Unity.Resolve<ReceiptPutawayAppService>();

            var process = this.Unity.Resolve<PutawayGenerateDataAndPreProcess>();
            process.Init(receiptId, LineIds, putawayQty, loc);
            appService.SetPrePutawayProcess(process);
            appService.SetGeneratePutawayDetailProcessExtra(process);
            appService.CreatePutawayTasksAndConfirm(receiptId, loc, LineIds);
        }

        // contract=SKUReceiptPutawayRevoke
        // convert=..SKUReceiptPutawayRevoke
        // urlName=SKUReceiptPutawayRevoke
        // url=externalinterfaceapi/SKUReceiptPutawayRevoke
        public void CancelSkuPutaway(string receiptId, List<decimal> LineIds, List<string> guids)
        {
            // Builds the task filter for cancellation: when LineIds is given it filters on
            // PT_LINE_ID and guids is ignored. Only when LineIds is null does it filter on task
            // GUIDs. When both are null the query carries no condition.
            var appService = this.Unity.Resolve<ReceiptPutawayAppService>();

            var tasksQuery = new QueryModel();

            if (LineIds != null)
            {
                // Each condition is an In match against the whole list, so one query covers every
                // requested line.
                tasksQuery.Items.Add(new ConditionItem { Field = nameof(task_detail.PT_LINE_ID), Method = QueryMethod.In, Value = LineIds });
            }
            else if (guids != null)
            {
                tasksQuery.Items.Add(new ConditionItem { Field = nameof(task_detail.GUID), Method = QueryMethod.In, Value = guids });

            }
            appService.CancelPutawayTasksAndConfirm(receiptId, tasksQuery);






        }





        /* ========================================发货单处理==============================================*/
        public void SkuShipping(List<string> orderIds, List<string> pickIds)
        {

            //加表锁
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", null
                , null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {

                // Each order id is locked with NoWait and no line key, so a concurrent shipment of
                // the same order fails instead of waiting.
                proxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var orderId in orderIds)
                {
                    proxy.Init(orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);

                    proxy.Lock();       //方法内判断，防止锁超时后续无法Lock
                }


                // The pick check runs only after all order locks are held; if it throws, the using
                // block releases the locks and nothing ships.
                CheckPickDetailsShipping(pickIds);

                //订单发货(视同PDA操作订单发货)
                var shippingAppService = this.Unity.Resolve<ShippingAppService>();
                // Order ids and pick ids both go to the shipping call, with null as the second
                // argument, as the file's comment describes for PDA order shipping.
                shippingAppService.ShippingByOrderIds(orderIds, null, pickIds);

            }


        }


        private void CheckPickDetailsShipping(List<string> pickIds)
        {
            // Looks for any pick detail among the given pick ids with PICKED_QTY of 0 and reports
            // the first match's SKU. With an empty pickIds list, Contains matches nothing and no
            // error is raised.
            var pickDetail = repo.GetByQuery<shipping_pick_detail>(a => pickIds.Contains(a.PICK_ID) && a.PICKED_QTY == 0).FirstOrDefault();
            if (pickDetail != null)
            {
                throw new BusinessException($"货品{pickDetail.SKU_ID},待发货数量为0，请检查!");
            }
        }

        /// <summary>
        /// 备货单手工确认
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="LineIds"></param>
        /// <param name="skuId"></param>
        /// <param name="pickedQty"></param>
        /// <param name="isShipped"></param>
        public void StockupManualConfirm(string orderId, List<decimal> LineIds,
            string skuId, decimal pickedQty, bool isShipped)
        {
            // Manual stockup confirmation for one order: the process carries the lines, SKU and
            // picked quantity, and isShipped goes to the app service before ManualConfirm runs.
            var appService = this.Unity.Resolve<ShippingOrderStockupConfirmAppService>();
            var process = this.Unity.Resolve<StockupPickGenerateDataProcess>();
            process.Init(orderId, LineIds, skuId, pickedQty);
            appService.SetIsShipped(isShipped);
            appService.SetGenerateShippingStockup(process);


            // The order id is wrapped in a one-item list and the second argument is null.
            appService.ManualConfirm(new List<string> { orderId }, null);
        }

        /// <summary>
        /// 拣货转备货
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="pickIds"></param>
        public void SkuCancelPickToNew(string orderId, List<string> pickIds)
        {
            // Pick-to-new cancellation registers one process object twice: once as the pre-process
            // and once, via the interface cast, as the pick-detail generator.
            var appService = this.Unity.Resolve<PickAppService>();
            var process = this.Unity.Resolve<CancelShippingPickGenerateDataProcess>();
            process.Init(orderId, pickIds);
            appService.SetPreProcess(process);
            appService.SetGenerateProcess((IGenerateShippingPickDetailProcess)process);

            //执行 
            appService.CancelPickToNew(orderId, null, null);
        }

        /// <summary>
        /// 波次备货单手工确认
        /// </summary>
        /// <param name="stockups"></param>
        /// <param name="skuId"></param>
        /// <param name="isShipped"></param>
        public void WaveStockupManualConfirm(List<StockupPickDTO> stockups, string skuId, decimal pickedQty, bool isShipped)
        {
            // Order ids and line ids are flattened and de-duplicated separately, which loses which
            // line belongs to which order; the full stockups list is passed alongside. For
            // example, (O1,1), (O1,2) and (O2,1) give orderIds [O1, O2] and lineIds [1, 2].
            var orderIds = stockups.Select(a => a.OrderId).Distinct().ToList();
            var lineIds = stockups.Select(a => (decimal)a.LineId).Distinct().ToList();

            var appService = this.Unity.Resolve<ShippingOrderStockupConfirmAppService>();
            var process = this.Unity.Resolve<WaveStockupPickGenerateDataProcess>();
            process.Init(stockups, orderIds, lineIds, skuId, pickedQty);
            appService.SetIsShipped(isShipped);
            appService.SetGenerateShippingStockup(process);


            // Confirmation runs once for all distinct orders in the batch rather than per stockup.
            appService.ManualConfirm(orderIds, null);
        }



        /* ========================================系统处理==============================================*/

        /// <summary>
        ///  SKUReceiptDetail
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<SyncResult> UpdateReceipt(List<TALNEDORReceiptEditDTO> datas)
        {
            // Receipt sync: the receipts, transports and trade partners for all ids are loaded in
            // three queries, then each item is matched, extended and committed on its own. A
            // failure becomes an N result instead of stopping the loop, so results line up with
            // the input by position.
            var results = new List<SyncResult>();


            // Distinct keeps repeated receipt ids out of the In lists; duplicate items still each
            // get processed in turn.
            var reseiptIds = datas.Select(a => a.RECEIPT_ID).Distinct().ToList();

            var receipts = repo.GetByQuery<receipt>(a => reseiptIds.Contains(a.RECEIPT_ID));

            var receipt_transports = repo.GetByQuery<receipt_transport>(a => reseiptIds.Contains(a.RECEIPT_ID));

            var receipt_trade_partners = repo.GetByQuery<receipt_trade_partner>(a => reseiptIds.Contains(a.RECEIPT_ID));
            foreach (var item in datas)
            {
                try
                {




                    var r = receipts.FirstOrDefault(a => a.RECEIPT_ID == item.RECEIPT_ID);
                    var i = receipt_transports.FirstOrDefault(a => a.RECEIPT_ID == item.RECEIPT_ID);
                    var j = receipt_trade_partners.FirstOrDefault(a => a.RECEIPT_ID == item.RECEIPT_ID);
                    // All three rows must exist; a missing header, transport or trade partner
                    // raises a BusinessException that the catch below turns into an N result.
                    if (r == null || i == null || j == null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("入库单" + item.RECEIPT_ID + "不存在");
                    }

                    r.Extend(item);
                    i.Extend(item);
                    j.Extend(item);

                    // Each item is committed separately, so items before a failing one stay saved.
                    unitOfWork.Commit();



                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    // The exception message is the only error detail returned; the item's receipt
                    // id is not placed in the result.
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                }
            }
            return results;


        }
        /// <summary>
        ///  SKUOrderDetail
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public List<SyncResult> UpdateShippingOrder(List<TALNEDORShippingOrderEditDTO> datas)
        {
            // Shipping-order sync mirrors the receipt sync: three bulk loads, then a per-item
            // match, extend and commit, with one Y or N result per input item in input order.
            var results = new List<SyncResult>();


            var orderIds = datas.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();

            var orders = repo.GetByQuery<shipping_order>(a => orderIds.Contains(a.SHIPPING_ORDER_ID));

            var transports = repo.GetByQuery<shipping_transport>(a => orderIds.Contains(a.SHIPPING_ORDER_ID));

            var tradePartners = repo.GetByQuery<shipping_trade_partner>(a => orderIds.Contains(a.SHIPPING_ORDER_ID));
            foreach (var item in datas)
            {
                try
                {
                    var r = orders.FirstOrDefault(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    var i = transports.FirstOrDefault(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    var j = tradePartners.FirstOrDefault(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    // All three rows must exist; a missing header, transport or trade partner
                    // raises a BusinessException that becomes an N result.
                    if (r == null || i == null || j == null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("出库单" + item.SHIPPING_ORDER_ID + "不存在");
                    }

                    r.Extend(item);
                    i.Extend(item);
                    j.Extend(item);

                    // The commit is per item, so a later failure does not undo earlier orders.
                    unitOfWork.Commit();

                    results.Add(new SyncResult { IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message });
                }
            }
            return results;


        }

        /// <summary>
        /// SKUAutoCreatmoveDetailNew
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="fromZoneIds"></param>
        /// <param name="toZoneId"></param>
        public void AutoCreateMove(string ownerId, List<string> fromZoneIds, string toZoneId)
        {
            // All move creation work sits in the process; this method only initializes it with
            // owner, source zones and target zone and runs it.
            var process = this.Unity.Resolve<AutoCreateMoveProcess>();
            process.Init(ownerId, fromZoneIds, toZoneId);
            process.Exceute();
        }

        /// <summary>
        /// SKUupdatemoveDetail
        /// </summary>
        /// <param name="id"></param>
        /// <param name="qty"></param>
        public void UpdateMove(string id, decimal qty, string user)
        {
            // Updates a move's quantity after checking stock. The header is checked before the
            // detail, and only the first detail row gets the new quantity, while the total is
            // summed over all rows.
            var move = repo.Get<inv_move>(a => id == a.MOVE_ID);
            var details = repo.GetByQuery<inv_move_detail>(a => id == a.MOVE_ID);
            var detail = details.FirstOrDefault();
            if (move == null)
            {
                throw new BusinessException("移动单" + id + "不存在");
            }
            if (detail == null)
            {
                throw new BusinessException("移动单" + id + "明细不存在");
            }

            // Available stock is the sum of AVAILABLE_QTY over matching inventory rows. For
            // example, rows of 4 and 3 give 7: a qty of 8 throws, and a qty of 7 passes.
            var sumQty = GetMoveInv(detail).Sum(a => a.AVAILABLE_QTY);
            if (sumQty < qty)
            {
                throw new BusinessException("可用库存不足");
            }
            // The detail is the same object as the one in details, so the total below already sees
            // the new value. For example, details of 5 and 2 with the first set to 7 give a total
            // of 9.
            detail.MOVE_QTY = qty;
            // The reason code is set to "20" and the time stamp uses the default DateTime.ToString
            // format.
            move.MOVE_REASON_SC = "20";
            move.MOVE_UDF1 = user;
            move.TOTAL_MOVE_QTY = details.Sum(n => n.MOVE_QTY);
            move.MOVE_UDF2 = DateTime.Now.ToString();
            unitOfWork.Commit();


        }

        public List<vinventory> GetMoveInv(inv_move_detail detail)
        {
            // Matches inventory on SKU, owner, key lot and location, keeping only rows with
            // positive available quantity.
            return repo.GetByQuery<vinventory>(a =>
            detail.SKU_ID == a.SKU_ID &&
            detail.OWNER_ID == a.OWNER_ID &&
            detail.KEY_LOT == a.KEY_LOT &&
            detail.LOC == a.LOC &&
            a.AVAILABLE_QTY > 0);
        }

        // contract=SKUConfirmMovedetail
        // convert=..SKUConfirmMovedetail
        // urlName=SKUConfirmMovedetail
        // url=api/SKUConfirmMove
        public void MoveConfirm(string id, string skuId, decimal qty, string toLoc)
        {
            // Move confirmation: one process serves as both pre-process and additional process,
            // then allocation and confirmation run for the single move id and SKU.
            var moveAppService = this.Unity.Resolve<InvMoveAppService>();
            var process = this.Unity.Resolve<MoveConfirmDataProcess>();
            process.Init(id, qty, toLoc);
            moveAppService.SetInvMovePreProcess(process);
            moveAppService.SetAdditionalProcess(process);

            moveAppService.AllocateAndConfirm(new List<string> { id }, skuId, null);
        }

        // contract=WaveStockup
        // convert=..WaveStockup
        // urlName=WaveStockup
        // url=api/WaveStockup
        public void WaveTemplateCreatOrderAndStockup(List<string> waveTemplateIds, string isAutoStock, string status)
        {
            // The proxy is created with NoWait, but each template id is then initialized with
            // three retries, so the per-template locks retry before failing.
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                nameof(WaveTemplateCreatOrderAndStockup), null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The lock is scoped to the warehouse id.
                proxy.SetWhId(CommonMethod.GetWhGid(this.unity));

                foreach (var id in waveTemplateIds)

                {
                    proxy.Init(id, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);

                    proxy.Lock();
                }

                // The process starts only after every template id is locked and runs inside the
                // lock scope.
                var process = this.unity.Resolve<WaveTemplateCreatOrderAndStockupProcess>();
                process.Init(waveTemplateIds, isAutoStock, status);
                process.Execute();
            }




        }


        /// <summary>
        /// 批量盘点操作
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="scanInfos"></param>
        public void BatchExecInvCount(string invCountId, List<InvCountScanPara> scanInfos)
        {

            // Batch counting: each scan finds its count details and runs ExecInvCount, with
            // automatic change detection off for the loop. A single DetectChanges and commit at
            // the end write all changes at once.
            var invInfoService = this.unity.Resolve<InvInfoService>();

            // A wrapper resolved here, separate from the base UnitOfWorkWrap property, performs
            // the final reset and commit.
            var unitOfWorkWrap = this.unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();

            //禁用自动更新跟蹤
            this.unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // One list is passed to every ExecInvCount call, so details allotted by earlier scans
            // remain visible to later ones in the batch.
            List<inv_count_detail> allotedDetails = new List<inv_count_detail>();

            foreach (var info in scanInfos)
            {
                // Candidate details are looked up per scan, ordered as the helper below decides.
                var details = SearchInvCountDetails(invCountId, info);

                var resultDtos = invInfoService.ExecInvCount(invCountId, info.type,
                          info.loc, info.qty,
                          info, 0, null,
                          null, allotedDetails, false, details);
                // The first N result aborts the batch with its message; nothing reaches the final
                // commit.
                if (resultDtos.Any(n => n.IS_OK == "N"))
                {
                    throw new BusinessException(resultDtos.First(s => s.IS_OK == "N").ERROR_MSG);
                }


            }

            //手动检测更改跟踪
            this.unitOfWork.DataContext.ChangeTracker.DetectChanges();

            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();

        }


        /// <summary>
        /// 库存排序
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="scanInfo"></param>
        /// <returns></returns>
        private List<inv_count_detail> SearchInvCountDetails(string invCountId, InvCountScanPara scanInfo)
        {
            List<inv_count_detail> details = new List<inv_count_detail>();

            // The filter is built from a sample entity carrying the scan's location, LPN, case,
            // lot, SKU, produce date, property and external lot plus the count id and detail type;
            // DefaultLambdaExpression decides how unset sample fields are treated.
            var countDetailFilters = new DefaultLambdaExpression<inv_count_detail>();
            countDetailFilters.Build(new inv_count_detail
            {
                LOC = scanInfo.loc,
                LPN_ID = scanInfo.lpnId,
                CASE_ID = scanInfo.caseid,
                LOT = scanInfo.lot,
                SKU_ID = scanInfo.skuid,
                INVCOUNT_ID = invCountId,
                INVCOUNT_DETAIL_TYPE = scanInfo.type,
                PRODUCE_DATE = scanInfo.producedate,
                SKU_PROPERTY = scanInfo.skuproperty,
                EXTERNAL_LOT = scanInfo.externallot
            });


            var invCountDetails = repo.GetQueryableByQuery<inv_count_detail>(countDetailFilters.GetExpression());
            // A scan qty at or above the summed book qty of the matching details orders them by
            // LOT ascending, and a scan qty below it orders them descending.
            // Example: book rows of 5 and 3 give 8, so a scan of 10 walks lots ascending and
            // a scan of 6 walks them descending. The queryable runs twice, once for the sum and
            // once for the list.
            if (scanInfo.qty >= invCountDetails.Sum(a => a.INV_QTY))
            {
                details = invCountDetails.OrderBy(a => a.LOT).ToList();
            }
            else
            {
                details = invCountDetails.OrderByDescending(a => a.LOT).ToList();
            }
            return details;
        }


        /// <summary>
        /// 取消盘点差异
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="lineIds"></param>
        public void UnDiffDetail(string invCountId, List<decimal> lineIds, string type)
        {
            // Marks count lines as having no difference: for each matching detail the counted
            // quantity is set to the book quantity, with zero difference, the login user and the
            // current time. For example, INV_QTY 12 gives COUNT_QTY 12 and DIFF_QTY 0.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

            var invInfoService = this.Unity.Resolve<InvInfoService>();

            // Details are limited to the count id, the given line ids and the detail type; the
            // true flag is passed on to GetByQuery.
            var countDetails = repo.GetByQuery<inv_count_detail>(p => p.INVCOUNT_ID == invCountId && lineIds.Contains(p.LINE_ID) && p.INVCOUNT_DETAIL_TYPE == type, true);
            foreach (var item in countDetails)
            {

                //自动盘点无差异
                var count = WmsAutoMapper.Mapper.Map<inv_count_detail, InvCountDetailEditDTO>(item);

                count.COUNT_QTY = item.INV_QTY;
                count.DIFF_QTY = 0;
                count.COUNTED_BY = user.UserID;
                count.COUNTED_DATE = DateTime.Now;
                try
                {
                    // Each line is saved under prohibited commit, then commit is re-enabled and
                    // run, so every line is written on its own.
                    this.UnitOfWorkWrap.ProhibitCommit();
                    invInfoService.SaveInvCountDetail(count, type, true);
                    this.UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                }
                catch (Exception)
                {
                    // A failing line only resets the wrapper and the loop moves on; the caller
                    // gets no report of which lines failed.
                    this.UnitOfWorkWrap.Reset();
                }
            }
        }

        /// <summary>
        /// 撤销盘点
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        public void RevokeInvCount(string id, List<decimal> lineIds, string type)
        {
            // Revoking a count follows the rejection pattern: lock each line of the count under
            // the RevokeInvCount name with one retry, prohibit commits, run the process, then
            // commit inside the lock.
            var process = this.Unity.Resolve<RevokeInvCountDetailProcess>();

            //加表锁
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(RevokeInvCount), null))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var line in lineIds)
                {
                    proxy.Init(id, line, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);

                    proxy.Lock();       //方法内判断，防止锁超时后续无法Lock
                }
                this.UnitOfWorkWrap.ProhibitCommit();

                process.Init(id, lineIds, type);
                process.Exceute();

                this.Commit();
            }

        }

        /// <summary>
        /// 获取满足条件的商品ID集合
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<string> GetSkuIdsBySkuClassIds(SearchParameters search)
        {
            // Distinct SKU ids come from the pick-list view joined to sku on owner and SKU; the
            // WHERE clause is built from the search parameters.
            string sql = $@"SELECT DISTINCT a.SKU_ID FROM v_shipping_pick_list as a join sku as b on a.OWNER_ID = b.OWNER_ID AND a.SKU_ID = b.SKU_ID";
            // This local repo hides the field of the same name within this method.
            var repo = Unity.Resolve<WMSCrudRepository>();
            // Aliases a and b are mapped to their entity types so the search parameters can
            // resolve each field to the right table alias.
            Dictionary<string, Type> fullSortTypes = new Dictionary<string, Type>
            {
                {"a", typeof(v_shipping_pick_list) },
                {"b", typeof(sku) }
            };
            search.FullSearchParameter(fullSortTypes);

            //3. 拼接SQL内容
            repo.AddParams(search);
            // The condition text comes from the parameters added to repo just above, which is why
            // an empty argument array is passed to the query.
            sql = $"{sql} WHERE {repo.GetParamsSql()}";
            // Rows are read as sku entities and only SKU_ID is kept.
            return repo.SqlQueryByParams<sku>(sql, new object[] { }).Select(s => s.SKU_ID).ToList();
        }
    }
}
