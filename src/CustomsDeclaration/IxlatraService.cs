/*
 * Runs warehouse shortcuts. It reads and edits shipping orders and inventory counts, creates and
 * receives receipts, and moves shipping orders through allocation, picking and, if asked,
 * shipping, using the order processors. The multi-step methods first take a named cache lock. They
 * then prohibit commits on the shared UnitOfWorkWrap while processors run, and lift the ban with
 * ResetCommit and Commit once, so every change of the call is saved together. Only after that
 * commit are messages pushed. The processors of one shipping-order run share a single
 * CacheShippingOrderRelatedData, so loaded order, detail and lot data are reused. The
 * single-record edit methods commit straight away.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Quantum.Applications;
using Quantum.Applications.QuantumLock;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.BasicData;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Inbound;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Enum;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;



namespace SCM.WMS7.Service.CustomsDeclaration
{
  public partial class IxlatraService:IIxlatraService
  {                                
    /// <summary>
    /// Container-like context used to resolve processors, caches and services anew within each
    /// method call.
    /// </summary>
    private IWmsWorkContext _unity;
    /// <summary>
    /// Loads entities by key or query; fields changed on entities it returns are saved by the
    /// following _unitOfWorkWrap.Commit calls in this class.
    /// </summary>
    private CrudRepositoryBase _repo;
    private UnitOfWork<scmwmsContext> _unitofWork;
    private SCM.RoleManage.DTO.WHConfigQueryDTO _whModel;

        /// <summary>
        /// Shared unit of work whose ProhibitCommit, ResetCommit and Commit calls bracket the
        /// multi-step methods so their writes are saved at one point.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;//工作单元

      /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
      public IxlatraService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
      {
          this._unity = unity;
          this._repo = repo;
          this._unitofWork = unitofWork;
          this._unitOfWorkWrap = unitOfWorkWrap;
      }
        private CacheShippingOrderRelatedData cacheOrderRelatedData;

         /// <summary>
        /// 修改确认附件udf
        /// </summary>
        /// <param name="countId"></param>
        /// <param name="udfSetting"></param>
        public void UpdateInvCountUdf(string countId, UDFSettingDTO udfSetting)
        {
            // A null setting means there is nothing to apply, so the method returns before any
            // load or commit.
            if (udfSetting == null)
            {
                return;
            }

            // countId is the key of inv_count; an unknown id is ignored silently rather than
            // raising an error.
            var inv = _repo.GetByID<inv_count>(countId);
            if (inv == null)
            {
                return;
            }

            // The "INV_COUNT_" prefix matches the entity's column naming, as INV_COUNT_UDF1 in
            // DeleteAttachmentAfterProcess shows.
            inv.Extend(udfSetting, "INV_COUNT_");

            _unitOfWorkWrap.Commit();
        }
        
        /// <summary>
        /// 盘点确认附件
        /// </summary>
        /// <param name="countId"></param>
        /// <param name="isHaveAttachment"></param>
        public void DeleteAttachmentAfterProcess(string countId, bool isHaveAttachment)
        {
            // When the count still has an attachment nothing is changed and nothing is committed.
            if (isHaveAttachment == true)
            {
                return;
            }
            var inv = _repo.GetByID<inv_count>(countId);
            if (inv == null)
            {
                return;
            }

            // INV_COUNT_UDF1 is the only field cleared; the other UDF fields of the count keep
            // their values.
            inv.INV_COUNT_UDF1 = null;
            _unitOfWorkWrap.Commit();
        }
        

        /// <summary>
        /// 单据生成时，库存配货和拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="shippingRelatedData"></param>
        /// <param name="pickInfo"></param>
        /// <param name="isShipped">是否需要直接执行发运</param>
        private void ManualAllocatedAndPicked(string shippingOrderId, CacheShippingOrderRelatedData shippingRelatedData, List<ShippingPickDetailQueryDTO> pickInfo = null,
            bool isShipped = false)
        {
            // Register must come first: GetDetails and GetOrder below return data for the
            // registered order only.
            shippingRelatedData.Register(shippingOrderId);
            var details = shippingRelatedData.GetDetails();
            // An order without details returns before any processor is resolved, so nothing is
            // allocated, picked or shipped.
            if (details.Count == 0)
            {
                return;
            }

            // Line ids restrict the lot query below to this order's lines; sku ids are made
            // distinct before they are cached.
            var orderLineIds = details.Select(n => n.LINE_ID).ToList();
            var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray();
            // SKU and allocation-rule caches are filled only when the order itself is found, keyed
            // by SKU_OWNER_ID, or by OWNER_ID when that is null.
            if (shippingRelatedData.GetOrder() != null)
            {
                var ownerInfo = _unity.Resolve<Common.CacheOwnerInfo>();
                var ruleInfo = _unity.Resolve<Common.Cache.CacheRuleInfo>();
                ownerInfo.CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, skuIds);
                ownerInfo.CacheAllocateRuleInfo(ruleInfo, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, skuIds);
                //库存分配时产生的拣货信息，全数拣货
                var pickGroup = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, false).GroupBy(n => n.SHIPPING_ORDER_ID).Select(n=>new {SHIPPING_ORDER_ID=n.Key, SEQ_NO=n.Max(m=>m.SEQ_NO)}).ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n=>n.SEQ_NO.GetValueOrDefault());

                // The pick map holds one entry per order: the highest SEQ_NO among its existing
                // pick rows, with null turned into 0. For example, rows with SEQ_NO 1, 2 and 5
                // give {order: 5}, and an order with no pick rows has no entry.
                shippingRelatedData.InitData(
                    detailLots: _repo.GetByQuery<shipping_detail_lot>(n =>
                        n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID)),
                    pickMaxSeqNoMap: pickGroup
                    );
            }

            // Fresh processor instances are resolved on each call, so options set below do not
            // carry over to other calls.
            var allocationHandler = _unity.Resolve<AllocationProcessor>();
            var pickHandler = _unity.Resolve<PickProcessor>();
            // A single skip step value is given to every processor of this run: Shipping when
            // isShipped is true, otherwise Pick.
            var skipStep = (isShipped ? OrderOptionStep.Shipping : OrderOptionStep.Pick);

            // Auto-commit is turned off on each processor before it runs, as for every processor
            // in this class.
            allocationHandler.DisabledAutoCommit();
            pickHandler.DisabledAutoCommit();

            // Allocation and pick share the same cache instance, so pick works on the details and
            // lots already loaded for this order.
            allocationHandler.SetRelatedData(shippingRelatedData);
            allocationHandler.SkipStep = skipStep;
            allocationHandler.IsUsedNewUpdateOrder = true;
            ((OutboundFlowAbstratorProcessor)allocationHandler).SetOptions(new ShippingOrderOptions() { IsCheckOrderStatus = false });

            pickHandler.SetRelatedData(shippingRelatedData);
            // Unlike allocation, pick is also told not to reload details, so it relies on the
            // shared cache.
            pickHandler.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
            pickHandler.SkipStep = skipStep;
            pickHandler.SetIsProcessIgnoreStatus(true);
            pickHandler.IsUsedNewUpdateOrder = true;

            // Without pickInfo, demand is the total ORDER_QTY per LINE_ID. For example, two detail
            // rows on line "1" with 3 and 2 give {"1": 5}. With pickInfo, the given pick rows set
            // the quantities and sources.
            if (pickInfo == null)
            {
                allocationHandler.SetProcessData(details.GroupBy(n=>n.LINE_ID).ToDictionary(n=>n.Key, n=>n.Sum(p=>p.ORDER_QTY)));
            }
            else
            {
                allocationHandler.SetProcessData(pickInfo);
            }

            // Order matters: pick's input is allocationHandler.PickDetails, which this allocation
            // run fills.
            allocationHandler.Exceute(shippingOrderId);

            pickHandler.SetProcessData(allocationHandler.PickDetails);
            pickHandler.Exceute(shippingOrderId);
            // Shipping runs only on request and takes the pick rows the pick step just produced.
            if (isShipped)
            {
                var shippingHandler = _unity.Resolve<ShippingProcessor>();
                shippingHandler.DisabledAutoCommit();
                shippingHandler.SetRelatedData(shippingRelatedData);
                shippingHandler.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                shippingHandler.SkipStep = skipStep;
                shippingHandler.SetIsProcessIgnoreStatus(true);
                shippingHandler.IsUsedNewUpdateOrder = true;
                shippingHandler.SetProcessData(pickHandler.PickDetails);
                shippingHandler.Exceute(shippingOrderId);
            }
        }
        /// <summary>
        /// 生成并确认入库单
        /// </summary>
        /// <param name="receiptEditDto"></param>
        public string CreatedReceiptAndReceiving(ReceiptEditDTO receiptEditDto)
        {
            // The lock name "SaveReceipt" is keyed by the external receipt id.
            // UpdateOrderDetailAndCreatedReceipt uses the same name keyed by a shipping order id,
            // which GeneralReceipt copies into EXTERNAL_RECEIPT_ID, so both paths serialise on the
            // same key for one order.
            using (var cacheLock = QuantumLockManagerProxy.GetQuantumLockManager("SaveReceipt", receiptEditDto.EXTERNAL_RECEIPT_ID))
            {
                var whInfo = CommonMethod.GetCurrentWhConfig(_unity);
                // The lock is scoped to the current warehouse id before it is taken.
                cacheLock.SetWhId(whInfo.WH_GID);
                cacheLock.Lock();
                // The helper prohibits commits; ResetCommit lifts that state so the single Commit
                // saves the receipt and its receiving together.
                CreatedReceiptAndReceivingNoCommit(receiptEditDto);
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
                // The message push is scheduled to run asynchronously after the commit, so a
                // failure there cannot undo the saved receipt.
                new TaskContextWithWh(_unity).RunAsync(n =>
                {
                    //消息推送到mns
                    AppServiceCommon.SendMessage(n);
                });
                // RECEIPT_ID was filled in by CreatedReceiptAndReceivingNoCommit on the same DTO.
                return receiptEditDto.RECEIPT_ID;
            }
        }

        /// <summary>
        /// 生成并收货入库单 without committing (both callers ResetCommit and Commit after it): the
        /// receipt is created as ReceiptAppService.CreateReceiptAsPossible creates one
        /// (CreateReceiptProcessor), then all its lines are received
        /// (ReceiptReceivingAppService.Receiving); the new id is set on the DTO, which the callers read.
        /// </summary>
        private void CreatedReceiptAndReceivingNoCommit(ReceiptEditDTO receiptEditDto)
        {
            // Called before the processors so the create and receive steps run while commits are
            // prohibited; the callers lift this afterwards.
            _unitOfWorkWrap.ProhibitCommit();
            var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.Inbound.CreateReceiptProcessor>();
            // PrepareData receives a one-item list and must run before Create for the same DTO.
            processor.PrepareData(new List<ReceiptEditDTO> { receiptEditDto });
            processor.Create(receiptEditDto, "new");
            // The new id is not returned by Create; it is read from the IReceiptProcessService
            // instance the container returns, so Create must have set it there.
            receiptEditDto.RECEIPT_ID = _unity.Resolve<SCM.WMS7.Service.Inbound.IReceiptProcessService>().ReceiptId;
            // Receiving works from the id just read, so it runs only after the receipt exists in
            // the current unit of work.
            _unity.Resolve<ReceiptReceivingAppService>().Receiving(receiptEditDto.RECEIPT_ID);
        }

        /// <summary>
        /// Throws when there are no history rows to receive, and a null list fails in Any. With a
        /// receiptId, the format "{0}[{1}]" is put before the localised text. For example, "R1"
        /// gives the localised RECEIPT_ID label, then "[R1]", then the message. Without a receiptId
        /// the format arguments are unused.
        /// </summary>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                var error = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    error = "{0}[{1}]" + error;
                }
                throw new BusinessException(string.Format(C.R(error), C.R("RECEIPT_ID"), receiptId));
            }
        }
        
        /// <summary>
        /// 据入库历史，生成发运匹配的拣货信息
        /// </summary>
        /// <param name="histories"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<ShippingPickDetailQueryDTO> GeneratePickDetails(List<receipt_detail_history> histories, List<shipping_order_detail> details)
        {
            // Matches received quantities to open order lines greedily, in list order. Each
            // history's RECEIVED_QTY (null taken as 0) is spread over the details. A detail's open
            // quantity is ORDER_QTY reduced by its ALLOCATED, PICKED and SHIPPED quantities and by
            // what earlier pick rows in pickInfo already gave that line. For example, a history of
            // 10 over lines needing 6 and 8 gives rows of 6 and 4. A later history then skips the
            // first line and gives the second line its last 4.
            var pickInfo = new List<ShippingPickDetailQueryDTO>();
            var rdcAvailableNum = 0.0M;
            var pdAvailablNum = 0.0M;
            var receivedAvailable = 0.0M;
            foreach (var receiptDetailHistory in histories)
            {
                rdcAvailableNum = receiptDetailHistory.RECEIVED_QTY.GetValueOrDefault();
                foreach (var detail in details)
                {
                    // Reading pickInfo inside the loop keeps one line from being over-assigned
                    // across several histories.
                    pdAvailablNum = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY,
                        detail.SHIPPED_QTY, pickInfo.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.ALLOCATED_QTY));
                    // Lines with nothing left open get no pick row.
                    if(pdAvailablNum == 0)
                    {
                        continue;
                    }
                    var pickDetail = new ShippingPickDetailQueryDTO();
                    // Each row takes the smaller of the history's remaining quantity and the
                    // line's open quantity.
                    receivedAvailable = (rdcAvailableNum >= pdAvailablNum ? pdAvailablNum : rdcAvailableNum);
                    // Copied in this order: order line fields first, then the receipt history's.
                    // ORDER_LINE_ID and the quantity fields are set explicitly after both copies.
                    pickDetail.Extend(detail);
                    pickDetail.Extend(receiptDetailHistory);
                    pickDetail.ALLOCATED_QTY = receivedAvailable;
                    pickDetail.PICKED_QTY = 0;
                    pickDetail.REVIEWED_QTY = 0;
                    pickDetail.SHIPPED_QTY = 0;
                    pickDetail.ORDER_LINE_ID = detail.LINE_ID;
                    //清除用户信息
                    pickDetail.ClearInDtoUserInfo();
                    pickInfo.Add(pickDetail);
                    // The history's remaining quantity is reduced by what this row took.
                    rdcAvailableNum = CommonMethod.GetDecReduce(rdcAvailableNum,receivedAvailable);
                    // Once a history is used up, the inner loop stops and the next history starts
                    // again from the first detail.
                    if (rdcAvailableNum == 0)
                    {
                        break;
                    }
                }
            }

            return pickInfo;
        }
        /// <summary>
        /// 获取修改单据实体
        /// </summary>
        /// <param name="orderId"></param>
        public ShippingOrderEditDTO GetShippingOrderEditDto(string orderId)
        {
            var returnDto =new ShippingOrderEditDTO();

            // All four records share the order id as key and are read before the check. Only a
            // missing shipping_order throws; the other three are optional.
            var orderInfo = _repo.GetByID<shipping_order>(orderId);
            var udf = _repo.GetByID<shipping_udf>(orderId);
            var transInfo = _repo.GetByID<shipping_transport>(orderId);
            var tradeInfo = _repo.GetByID<shipping_trade_partner>(orderId);

            if (orderInfo == null)
            {
                throw new BusinessException(orderId+",数据不存在或已删除");
            }
            // The sources are merged one after another: order, UDF, transport, then trade partner.
            returnDto.Extend(orderInfo);
            if (udf != null)
            {
                returnDto.Extend(udf);
            }

            if (transInfo != null)
            {
                returnDto.Extend(transInfo);
            }
            if (tradeInfo!=null)
            {
                returnDto.Extend(tradeInfo);
            }
            return returnDto;
        }

        /// <summary>
        /// 修改出库单附件标志
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="isAttachment"></param>
        public void UpdateShippingOrderAttachmentFlag(string orderId, string isAttachment)
        {
            var orderInfo = _repo.GetByID<shipping_order>(orderId);
            if (orderInfo == null)
            {
                throw new BusinessException(orderId + ",数据不存在或已删除");
            }

            // The flag is stored exactly as the given string and committed at once.
            orderInfo.IS_ATTACHMENT = isAttachment;

            _unitOfWorkWrap.Commit();
        }

        public List<vinventory> SearchInvSkuLoc(SearchParameters search)
        {
            var invLocs = new List<inv_sku_loc>();
            // Reads page after page until a page comes back shorter than PageSize. This advances
            // the caller's search.PageInfo.CurrentPage as it goes. When the total is an exact
            // multiple of the page size, one extra empty page is read.
            while (true)
            {
                var currentPage = _repo.GetByPage<inv_sku_loc>(search).ToList();
                invLocs.AddRange(currentPage);
                if (currentPage.Count < search.PageInfo.PageSize )
                {
                    break;
                }
                search.PageInfo.CurrentPage++;
            }

            // Rows are summed per SKU_OWNER_ID, OWNER_ID and SKU_ID. For example, rows (INV 10,
            // ALLOCATED 2, PICKED 1, TAKEUP 0) and (5, 0, 0, 1) give INV_QTY 15 and AVAILABLE_QTY
            // 11. Because the terms are nullable, a row with any null quantity gives null
            // availability, and Sum skips it.
            return invLocs.GroupBy(n => new { n.SKU_OWNER_ID, n.OWNER_ID, n.SKU_ID }).Select(n => new vinventory
            {
                SKU_OWNER_ID = n.Key.SKU_OWNER_ID,
                OWNER_ID = n.Key.OWNER_ID,
                SKU_ID = n.Key.SKU_ID,
                INV_QTY = n.Sum(m => m.INV_QTY.Value),//总库存
                AVAILABLE_QTY = n.Sum(m=>m.INV_QTY-m.ALLOCATED_QTY-m.PICKED_QTY-m.TAKEUP_QTY)
            }).ToList();
        }

        /// <summary>
        /// 修改单据明细，并生成收货
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="orderQty"></param>
        /// <param name="receiptQty">收货数量</param>
        public void UpdateOrderDetailAndCreatedReceipt(ShippingOrderDetailQueryDTO detail, decimal orderQty, decimal receiptQty,string receiptType )
        {
            string orderId = detail.SHIPPING_ORDER_ID;
            // The lock is keyed by the shipping order id, the same value GeneralReceipt puts into
            // EXTERNAL_RECEIPT_ID, so it matches the lock CreatedReceiptAndReceiving takes for
            // that receipt.
            using (var cacheLock = QuantumLockManagerProxy.GetQuantumLockManager("SaveReceipt", orderId))
            {
                var whInfo = CommonMethod.GetCurrentWhConfig(_unity);
                cacheLock.SetWhId(whInfo.WH_GID);
                cacheLock.Lock();
                // Commits are prohibited before any edit, so the order changes and the new receipt
                // are saved together at the Commit below.
                _unitOfWorkWrap.ProhibitCommit();
                var order = _repo.GetByID<shipping_order>(orderId);
                if (order == null)
                {
                    throw new BusinessException(orderId + ",数据不存在");
                }
                // Only orders in New status may have a line quantity changed.
                if (order.ORDER_STATUS_SC != OrderStatus.New)
                {
                    throw new BusinessException(orderId + ",非开放状态");
                }

                var od = _repo.GetByID<shipping_order_detail>(orderId, detail.LINE_ID);
                // The order total moves by the difference between the new and old line quantity.
                // For example, an old 10 changed to 12 adds 2 to TOTAL_ORDER_QTY, and changed to 7
                // takes 3 off.
                var orderQtyNum= CommonMethod.GetDecReduce(orderQty, od.ORDER_QTY);
                od.ORDER_QTY = orderQty;
                order.TOTAL_ORDER_QTY = CommonMethod.GetDecPlus(order.TOTAL_ORDER_QTY, orderQtyNum);
                // The receipt expects receiptQty, which is separate from the new line orderQty.
                var receiptEditDto =GeneralReceipt(order,od,receiptQty, receiptType);
                CreatedReceiptAndReceivingNoCommit(receiptEditDto);
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();

                new TaskContextWithWh(_unity).RunAsync(n =>
                {
                    //消息推送到mns
                    AppServiceCommon.SendMessage(n);
                });
            }
        }

        /// <summary>
        /// Builds a one-line receipt for the order line. The shipping order id is the external
        /// receipt id on both header and detail, and statuses are New as strings. ReceiptDetailList
        /// uses a collection initializer, which adds to the list the DTO already holds and does not
        /// assign a new one.
        /// </summary>
        private ReceiptEditDTO GeneralReceipt(shipping_order order, shipping_order_detail detail,decimal receiptQty,string receiptType)
        {
            var ownerId = order.OWNER_ID;
            var skuOwnerId = order.SKU_OWNER_ID;
            var externalId = order.SHIPPING_ORDER_ID;
            return new ReceiptEditDTO
            {
                OWNER_ID = ownerId,
                SKU_OWNER_ID = skuOwnerId,
                RECEIPT_TYPE_SC = receiptType,
                EXTERNAL_RECEIPT_ID = externalId,
                RECEIPT_STATUS_SC = ReceiptStatus.New.ToString(),
                ReceiptDetailList =
                {
                    new ReceiptDetailEditDTO
                    {
                        OWNER_ID = ownerId,
                        SKU_ID = detail.SKU_ID,
                        SKU_OWNER_ID = skuOwnerId,
                        EXPECTED_QTY = receiptQty,
                        EXTERNAL_RECEIPT_ID = externalId,
                        RECEIPT_STATUS_SC = ReceiptStatus.New.ToString(),
                        PACK_ID = detail.PACK_ID,
                        PACK_QTY = detail.PACK_QTY,
                        EA_UOM_ID = detail.EA_UOM_ID,
                        UOM_ID = detail.UOM_ID
                    }
                }
            };
        }

        /// <summary>
        /// 自动配货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="processMaxStatus">处理至该步骤</param>
        /// <param name="fromInvKey"></param>
        /// <param name="skuLot"></param>
        /// <param name="qty">配货数量，没有的话，系统匹配数量配货</param>
        public void ProcessShippingOrderAssignInventory(string shippingOrderId, string skuId, int processMaxStatus,InvKey fromInvKey,LotAttributeEditDTO skuLot, decimal? qty)
        {
            // The lock covers one order and one SKU, so different SKUs of the same order can be
            // processed at the same time.
            using (var cacheLock = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId, skuId: skuId))
            {
                cacheLock.SetExpireTime(60000);
                cacheLock.SetWhId(CommonMethod.GetWhGid(_unity));
                cacheLock.Lock();

                // Cancelled and closed lines are excluded from the detail load below.
                var invalidStatus = new[] { OrderStatus.Cancelled, OrderStatus.Closed };//非法状态

                var allocationHandler = _unity.Resolve<AllocationProcessor>();
                var pickHandler = _unity.Resolve<PickProcessor>();
                var shippingHandler = _unity.Resolve<ShippingProcessor>();

                allocationHandler.SetRuleData(_unity.Resolve<Common.Cache.CacheRuleInfo>());
                //初始化已缓存文件信息
                var cacheData = _unity.Resolve<CacheShippingOrderRelatedData>();
                // Only this order's lines for skuId that still have open quantity are cached. For
                // example, ordered 10, allocated 4, picked 3 and shipped 0 leaves 3 open, so the
                // line is kept; 10, 4, 3, 3 is dropped.
                cacheData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(),
                    null, null, null, null, null, null, null,
                    n => (n.SHIPPING_ORDER_ID == shippingOrderId && skuId == n.SKU_ID && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.ORDER_QTY>(n.ALLOCATED_QTY+n.PICKED_QTY+n.SHIPPED_QTY)));

                // Register must come before GetDetails and GetOrder, which read the registered
                // order only.
                cacheData.Register(shippingOrderId);

                var details = cacheData.GetDetails();
                // Throws when no line of this SKU is still open.
                if (!details.Any())
                {
                    throw new BusinessException("无可处理数据");
                }
                var order = cacheData.GetOrder();
                var query = new SearchParameters();
                // Inventory is filtered by the order's OWNER_ID, the SKU and AVAILABLE_QTY above
                // zero. Each non-empty field of fromInvKey narrows the search further, and a null
                // fromInvKey adds no location filters.
                query.QueryModel.Items.Add(new ConditionItem("OWNER_ID", QueryMethod.Equal, order.OWNER_ID));
                query.QueryModel.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Equal, skuId));
                query.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.Greater, 0));

                if (!string.IsNullOrEmpty(fromInvKey?.LOC))
                {
                    query.QueryModel.Items.Add(new ConditionItem("LOC",QueryMethod.Equal, fromInvKey.LOC));
                }
                if(!string.IsNullOrEmpty(fromInvKey?.LPN_ID))
                {
                    query.QueryModel.Items.Add(new ConditionItem("LPN_ID", QueryMethod.Equal, fromInvKey.LPN_ID));
                }
                if(!string.IsNullOrEmpty(fromInvKey?.CASE_ID))
                {
                    query.QueryModel.Items.Add(new ConditionItem("CASE_ID", QueryMethod.Equal, fromInvKey.CASE_ID));
                }
                if (!string.IsNullOrEmpty(fromInvKey?.LOT))
                {
                    query.QueryModel.Items.Add(new ConditionItem("LOT", QueryMethod.Equal, fromInvKey.LOT));
                }
                if(skuLot!=null)
                {
                    // Lot attribute values, when given, become further equality conditions built
                    // by CommonMethod.
                    var items = CommonMethod.BuildConditionItemListByLotAttribute(skuLot);
                    query.QueryModel.Items.AddRange(items);
                }

                var skuList = _repo.GetQueryableByQuery<vinventory>(n => true, true).Where(query.QueryModel).ToList();
                // The total open quantity over the cached lines; for example, lines with 3 and 2
                // open give 5.
                var printQty = details.Sum(n=>n.ORDER_QTY- n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY);
                // A null or zero qty means allocating the whole open quantity.
                if (qty==null || qty == 0)
                {
                    qty = printQty.Value;
                }

                // Pick rows are built from the open lines and the matching inventory for the
                // chosen quantity before any processor runs.
                var pickDetails = allocationHandler.GenerateShippingPickDetails(details, skuList, qty.Value, true);


                allocationHandler.DisabledAutoCommit();
                pickHandler.DisabledAutoCommit();
                shippingHandler.DisabledAutoCommit();

                // Allocation and pick both get the Pick skip step, and shipping gets Shipping.
                allocationHandler.SkipStep = OrderOptionStep.Pick;
                allocationHandler.IsUsedNewUpdateOrder = true;
                ((OutboundFlowAbstratorProcessor)allocationHandler).SetOptions(new ShippingOrderOptions() { IsCheckOrderStatus = false });

                pickHandler.SetRelatedData(cacheData);
                pickHandler.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                pickHandler.SkipStep = OrderOptionStep.Pick;
                pickHandler.SetIsProcessIgnoreStatus(true);
                pickHandler.IsUsedNewUpdateOrder = true;

                shippingHandler.SetRelatedData(cacheData);
                shippingHandler.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true, IsCheckOrderStatus = false });
                shippingHandler.SkipStep = OrderOptionStep.Shipping;
                shippingHandler.SetIsProcessIgnoreStatus(true);
                shippingHandler.IsUsedNewUpdateOrder = true;

                // Allocation takes the rows built above; pick and shipping take the rows produced
                // by the step before them.
                allocationHandler.SetProcessData(pickDetails);

                allocationHandler.Exceute(shippingOrderId);

                // Allocation always runs. Pick runs when processMaxStatus reaches
                // OrderStatus.Picked, and shipping when it reaches OrderStatus.Shipped.
                if (processMaxStatus >= OrderStatus.Picked)
                {
                    pickHandler.SetProcessData(allocationHandler.PickDetails);
                    pickHandler.Exceute(shippingOrderId);
                }

                if (processMaxStatus >= OrderStatus.Shipped)
                {
                    shippingHandler.SetProcessData(pickHandler.PickDetails);
                    shippingHandler.Exceute(shippingOrderId);
                }

                // One commit saves every step that ran. The message push follows it and runs
                // synchronously here, unlike the receipt methods.
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();

                //消息推送到mns
                AppServiceCommon.SendMessage(_unity);

                //更新波次
                var waveId = order.WAVE_ID;
                // The wave is updated after the commit, under its own "UpdateWave" lock.
                if (!string.IsNullOrEmpty(waveId))
                {
                    // A wave failure is logged with the serialised exception and swallowed, so the
                    // already committed allocation stands.
                    try
                    {
                        using (var waveLock =  QuantumLockManagerProxy.GetQuantumLockManager<WaveOperationDesc>("UpdateWave", waveId))
                        {
                            waveLock.SetWhId(CommonMethod.GetWhGid(_unity));
                            waveLock.Lock();
                            _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("",waveId,CommonMethod.GetWh(_unity), _unity, true);
                        }
                        
                    }
                    catch (Exception e)
                    {
                      LogEx.LogError("更新波次[" + waveId + "]失败:" + JsonEx.JsonConvert.JsonSerializer(e));
                    }
                }
            }
        }
    }
  }
