/*
 * Receives a quantity of one SKU against a receipt and at once allocates and picks the same goods
 * onto a shipping order, all while holding a lock keyed by receipt and SKU.
 * ReceivingDZeroOutWarehouse checks the lot, the optional case and the order's over-shipment
 * headroom. It then splits the quantity over receipt lines with SetReceivedQtyMap, runs the
 * receiving processor through ManualReceiving, and turns the resulting receipt histories into pick
 * rows with GeneratePickDetails. Commits are held back from before receiving until after picking
 * and the LPN update, then made once. If a setting is on, a background task ships the picked rows
 * through DZeroOutWarehouseFinishRule under the caller's captured session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using C = Quantum.FrameWorkCore.WebUI.C;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {
        #region 接口
        /// <summary> 收货+0出库 </summary>
        public ReceivingResult ReceivingDZeroOutWarehouse(SCM.WMS7.DTO.Api.Telvovik.ReceivingDZeroOutWarehouseApiDTO receivingDZeroOutWarehouseParam)
        {
            //参数处理
            var param = receivingDZeroOutWarehouseParam;
            var qty = param.qty;
            // The lock is keyed by the "Receiving" name, the receipt id and the SKU id, and
            // retries once; the warehouse id is attached to it before Lock() is called below.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", param.receiptId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, param.skuId))
            {
                #region 数据获取，检测
                var externalLot = param.skuLot?.EXTERNAL_LOT;
                var whconfig = CommonMethod.GetCurrentWhConfig(_unity);
                quantumLockManager.SetWhId(whconfig.WH_GID);

                quantumLockManager.Lock();
                #region 检测批号
                // An empty external lot matches only receipt lines whose lot is also empty; a
                // non-empty one must match exactly.
                if (!_repo.GetQueryableByQuery<v_receipt_detail_list>(s =>
                        s.RECEIPT_ID == param.receiptId && s.SKU_ID == param.skuId && (string.IsNullOrEmpty(externalLot) ? string.IsNullOrEmpty(s.EXTERNAL_LOT) : s.EXTERNAL_LOT == externalLot)).Any())
                    throw new BusinessException("SAP批号不存在，请重新扫描");
                #endregion
                #region 检测追溯码

                string toLpnId = string.Empty;
                List<lpn_detail> toLpnDetails = null;
                var isHasCaseId = false;
                if (!string.IsNullOrEmpty(param.toCaseId))
                {
                    // The case id is resolved to its LPN through any lpn_detail row carrying it;
                    // only that LPN's rows not yet tied to a shipping order are kept for the
                    // checks and the later update.
                    toLpnId = _repo.GetQueryableByQuery<lpn_detail>(n => n.TO_CASE_ID == param.toCaseId).FirstOrDefault()?.TO_LPN_ID;
                    if (!string.IsNullOrEmpty(toLpnId))
                    {
                        toLpnDetails = _repo.GetQueryableByQuery<lpn_detail>(n => n.TO_LPN_ID == toLpnId && string.IsNullOrEmpty(n.SHIPPING_ORDER_ID)).ToList();
                        isHasCaseId = true;
                    }
                    else if (param.skuId != param.toCaseId)
                        throw new BusinessException($"箱号{param.toCaseId},不存在");



                    if (isHasCaseId)
                    {
                        // A case already recorded on any receipt history cannot be received a
                        // second time.
                        if (_repo.GetQueryableByQuery<receipt_detail_history>(n => n.CASE_ID == param.toCaseId).Any())
                            throw new BusinessException($"箱号{param.toCaseId},已存在");
                    }
                    if (isHasCaseId)
                    {
                        // The LPN needs at least qty free rows; for example, qty 3 with only 2
                        // rows still unshipped fails.
                        if (toLpnDetails == null || toLpnDetails.Count < qty)
                            throw new BusinessException($"追溯托盘{toLpnId},已发货");
                    }
                }
                #endregion

                #endregion

                var orderId = param.orderId;
                var relatedData = _unity.Resolve<CacheShippingOrderRelatedData>();//缓存数据
                #region 出库单拣货数据处理
                // Only order lines for this SKU that still have open quantity (ordered more than
                // allocated + picked + shipped) are picked against.
                var details = _repo
                    .GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.SKU_ID == param.skuId
                            && n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY)
                    .Select(n => n.LINE_ID).ToArray();
                if (!details.Any())
                    throw new BusinessException($"出库单{orderId}，货品{param.skuId}，无需要处理的数据");
                // Registering the order and these lines in the cache is what makes GetDetails and
                // GetOrder below return them.
                relatedData.Register(orderId, null);
                relatedData.RegisterLines(details);
                var shippingDetails = relatedData.GetDetails();//出库单Detail集合
                #region 加上超发系数计算
                var decSetting = CacheSysSetting.GetSettingDeciamlValue(_unity, "SYS-10010");//超发系数
                var sumOrderQty = shippingDetails.Sum(n => n.ORDER_QTY);//需求量
                // Example: order quantity 100 and setting 0.1 give a cap of 110; with 60 already
                // allocated, picked or shipped, receiving 60 makes 120 and fails.
                if (sumOrderQty * (1 + decSetting) < qty + shippingDetails.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY))//未提交出真实的量
                    throw new BusinessException(C.R("货品:" + param.skuId + "处理失败，请提高超发系数SYS-10010比例"));

                #endregion

                var order = relatedData.GetOrder();
                #endregion

                #region 收货处理
                //参数设置
                //页面预处理参数和出库单详情
                FillingParam(param, order);

                // The case id goes on the inventory key only when it was resolved to an LPN above.
                var locInventory = new InvKeyDTO(null, param.toLoc, param.toLpnId, isHasCaseId ? param.toCaseId : null);
                var generate = _unity.Resolve<DefaultReceivingGenerateDataProcess>();
                var additionalProcess = _unity.Resolve<UserPerformanceReceivingAdditionalProcess>();
                LotAttributeInfo lotInfo = null;
                if (param.skuLot != null)
                    lotInfo = new LotAttributeInfo { Lot = param.skuLot, OnlyPartLot = true };


                generate.SetLineIds(param.lineIds);
                generate.Init(param.receiptId, param.skuId, qty, param.receivingInfo, locInventory);

                var receivingProcess = _unity.Resolve<ReceivingProcessor>();

                additionalProcess.Init(param.userIds);
                // Must run after generate.Init, because it reads the receipt lines from the
                // generator's related data.
                SetReceivedQtyMap(generate, qty);
                // Commits stay prohibited through receiving, picking and the LPN update;
                // ResetCommit and the single Commit come only after all three succeed.
                _unitOfWorkWrap.ProhibitCommit();
                ManualReceiving(generate, additionalProcess, receivingProcess, param.receiptId, param.skuId, lotInfo);
                #endregion

                #region  分配拣货
                // 拣货数据处理
                var pickDetails = GeneratePickDetails(receivingProcess.Data, shippingDetails, decSetting);
                //生成拣货
                pickDetails.ForEach(n => { n.CASE_ID = param.isCaseIdPk ? param.toCaseId : null; });
                // Pick rows are built from processor.Data, so receiving must have run first.
                ManualAllocatedAndPicked(orderId, relatedData, pickDetails);
                #endregion


                if (toLpnDetails != null)
                    UpdateLpnDetail(toLpnDetails, param.isPalletReceiving ? toLpnDetails.Count : param.qty, param.orderId);
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
                // The user and session id are read here, before the background task, because the
                // task restores the session from this ssid.
                var user = UserContext.GetLoginUser();
                var ssid = UserContext.GetUserCookieSsid();
                new TaskContextWithWh(_unity).RunAsync(worker =>
                {
                    #region 后续处理

                    #region 拣货结果
                    var flagShip = CacheSysSetting.IsSettingSwitchOn(worker, SysSetting.ReceiveWarehouseConfig.CompleteDZeroReceivingShipOut);
                    if (flagShip)
                    {
                        var shipResults = new List<ShippingResult>();
                        // The loop breaks after its first pass, so the finish rule runs once for
                        // the whole order, whatever the number of order lines.
                        foreach (var detail in details)
                        {
                            var relatedDataTask = worker.Resolve<CacheShippingOrderRelatedData>();
                            var shipResult = DZeroOutWarehouseFinishRule(orderId, pickDetails, null, relatedDataTask, null, user.UserId, ssid);
                            shipResults.Add(shipResult);
                            break;
                        }
                    }
                    #endregion

                    #endregion
                });

                //返回内容处理
                var result = new ReceivingResult
                {
                    ReceiptID = param.receiptId,
                    TotalReceivedQty = qty,
                    Status = generate.Order.RECEIPT_STATUS_SC.ToString(),
                    ReceiptDetailHistoryIds = receivingProcess.Data.Select(n => n.GUID).ToList()
                };
                return result;
            }
        }
        #endregion

        #region 公共方法

        /// <summary>
        /// Splits processQty over the receipt lines in order, giving each its open quantity until
        /// nothing is left. Unless SYS-10030 is on, completed lines (status 40) are dropped and the
        /// total open quantity must cover processQty. Example: open quantities 5 and 10 with
        /// processQty 8 map 5 to the first line and 3 to the second.
        /// </summary>
        private void SetReceivedQtyMap(DefaultReceivingGenerateDataProcess generate, decimal processQty)
        {
            var details = generate.GetReceiptRelateData().GetDetails();
            var isOverOrderQty = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10030");
            var dic = new Dictionary<receipt_detail, decimal>();
            if (!isOverOrderQty)
            {
                details = details.Where(n => n.RECEIPT_STATUS_SC != 40).ToList();
                var orderQty = details.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY);
                if (orderQty < processQty)
                    throw new BusinessException("处理数量超过可收货数量");
            }
            foreach (var detail in details)
            {
                // The last line takes everything still left, even beyond its own open quantity;
                // this is how over-receiving is absorbed when SYS-10030 is on.
                if (detail == details.Last() && processQty > 0)
                {
                    dic.Add(detail, processQty);
                    break;
                }

                var decOver = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.RECEIVED_QTY, detail.REJECTED_QTY);
                if (decOver <= 0)
                    continue;

                var receivedQty = processQty >= decOver ? decOver : processQty;
                dic.Add(detail, receivedQty);

                processQty = CommonMethod.GetDecReduce(processQty, receivedQty);
                if (processQty <= 0)
                    break;
            }

            generate.SetDetailReceivedQtyMap(dic);
        }

        /// <summary>
        /// Spreads each receipt history's received quantity over the shipping lines, in order. A
        /// line's room is its order quantity raised by overRate, minus what is already allocated,
        /// picked or shipped, and minus what earlier pick rows in this call gave it. Example: order
        /// 10, rate 0.1, 3 allocated leaves 8; a history of 5 takes 5, leaving 3 for the next
        /// history.
        /// </summary>
        private List<ShippingPickDetailQueryDTO> GeneratePickDetails(List<receipt_detail_history> histories, List<shipping_order_detail> details, decimal overRate)
        {
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            decimal oveRide = 0m;
            decimal decOver = 0m;
            decimal allocatedQty = 0m;

            foreach (var history in histories)
            {
                // 特殊拣货数量
                oveRide = history.RECEIVED_QTY ?? 0;
                foreach (var detail in details)
                {
                    // Pick rows already added in this call count against the line, so two
                    // histories cannot both fill the same room.
                    decOver = CommonMethod.GetDecReduce(detail.ORDER_QTY * (1 + overRate), detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY,
                              pickDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).Sum(n => n.ALLOCATED_QTY));
                    if (decOver == 0)
                        continue;
                    var pickDetail = new ShippingPickDetailQueryDTO();
                    allocatedQty = oveRide >= decOver ? decOver : oveRide;
                    // Each pick row is filled from the order line and then from the history. Its
                    // picked, reviewed and shipped quantities are reset to zero, so only the
                    // allocated share is carried.
                    pickDetail.Extend(detail);
                    pickDetail.Extend(history);
                    pickDetail.ALLOCATED_QTY = allocatedQty;
                    pickDetail.PICKED_QTY = 0;
                    pickDetail.REVIEWED_QTY = 0;
                    pickDetail.SHIPPED_QTY = 0;
                    pickDetail.ORDER_LINE_ID = detail.LINE_ID;
                    pickDetail.ClearInDtoUserInfo();
                    pickDetails.Add(pickDetail);
                    oveRide = CommonMethod.GetDecReduce(oveRide, allocatedQty);
                    if (oveRide == 0)
                        break;
                }

                // When the current history cannot be fully assigned, no line has room left, so later histories are not looked at.
                if (oveRide > 0)
                    break;

            }

            return pickDetails;
        }

        /// <summary>
        /// 收货操作
        /// </summary>
        private void ManualReceiving(DefaultReceivingGenerateDataProcess generate, IDataProcessor<receipt_detail_history> additionalProcess,
            ReceivingProcessor processor,
            string receiptId,
            string skuId,
            LotAttributeInfo lotInfo = null,
            ReceiptOptions options = null,
            List<string> serialNos = null,
            Action completedFunc = null
        )
        {
            // Takes the receipt histories prepared by the generator and rejects an empty set. It
            // then runs the receiving processor on them for the receipt, with the lot attributes
            // when given, and passes the processor's resulting rows to the extra process.
            var rdhs = generate.GetProcessData();
            CheckHasRdhs(rdhs);
            processor.InitProcess(options);

            if (lotInfo != null)
            {
                processor.SetLotAttributeInfo(lotInfo);
            }

            processor.SetProcessData(rdhs);

            //Do Receiving

            processor.Exceute(receiptId);

            // 处理器外额外处理
            if (additionalProcess != null)
                additionalProcess.Exceute(processor.Data);

        }

        /// <summary>
        /// Throws when there is nothing to receive; with a receipt id, the message is prefixed with
        /// the receipt id label and value.
        /// </summary>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                var msg = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                    msg = "{0}[{1}]" + msg;
                throw new BusinessException(string.Format(C.R(msg), C.R("RECEIPT_ID"), receiptId));
            }
        }

        /// <summary>
        /// Ships a D0 receipt's order out (setting CompleteDZeroReceivingShipOut), after the commit on the
        /// background work context under the caller's session: the order's picked rows (picks, else those
        /// of the lots in pickDetails) go through the shipping processor; returns the order's totals after it.
        /// </summary>
        private ShippingResult DZeroOutWarehouseFinishRule(string orderId, List<ShippingPickDetailQueryDTO> pickDetails, List<shipping_pick_detail> picks,
            CacheShippingOrderRelatedData relatedData, ShippingOrderOptions options, string userId, string ssid)
        {
            // Runs on a background worker, so the caller's session is restored from ssid, and the
            // repository is resolved from the current work context rather than from the service.
            UserContext.SetContext(ssid);
            var worker = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var repo = worker.Resolve<CrudRepositoryBase>();
            var lots = pickDetails.Select(n => n.LOT).Distinct().ToList();
            // Without given picks, the order's rows with picked quantity in any lot from
            // pickDetails are shipped.
            picks = picks ?? repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && lots.Contains(n.LOT) && n.PICKED_QTY > 0).ToList();
            if (picks.Any())
            {
                var shippingProcessor = worker.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor>();
                if (options != null)
                    shippingProcessor.SetOptions(options);
                shippingProcessor.SetProcessData(picks);
                shippingProcessor.Exceute(orderId);
            }
            // The totals are read after shipping, or unchanged when no picked rows were found; a
            // missing order leaves every field null.
            var order = repo.GetByID<shipping_order>(orderId);
            return new ShippingResult
            {
                SHIPPING_ORDER_ID = orderId,
                STATUS = order?.ORDER_STATUS_SC.ToString(),
                TOTAL_ORDER_QTY = order?.TOTAL_ORDER_QTY.ToString(),
                TOTAL_ALLOCATED_QTY = order?.TOTAL_ALLOCATED_QTY.ToString(),
                TOTAL_PICKED_QTY = order?.TOTAL_PICKED_QTY.ToString(),
                TOTAL_SHIPPED_QTY = order?.TOTAL_SHIPPED_QTY.ToString()
            };
        }
        #endregion
    }
}
